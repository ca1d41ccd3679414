using Microsoft.Data.SqlClient;
using RSecurityBackend.Models.Generic;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using MelriRel.Properties;

namespace MelriRel.LanlafenIntegration
{
    /// <summary>
    /// Holds at most one open SqlConnection at a time. Members that skip the IsConnected check,
    /// such as GetTaxMemoryId, GetPrimaryKeys, HasAlreadyBeenInserted and the RetrieveRecords
    /// overloads, need a successful Connect first, because a null connection makes their query
    /// calls fail.
    /// </summary>
    public class TDbBrowser
    {
        #region Properties
        /// <summary>
        /// Null means "not connected": Connect, Disconnect and a failed open all set it to null,
        /// and IsConnected tests only this reference, not the connection's State.
        /// </summary>
        protected SqlConnection _Connection;
        /// <summary>
        /// شیئی که بدین وسیله می شود به بانک اطلاعاتی مورد نظر وصل شد
        /// </summary>
        protected string _SysDBName = "__Sys__";
        /// <summary>
        /// Cache for IsArabic. It is null until the first read, and neither Connect nor
        /// ChangeDatabase resets it.
        /// </summary>
        bool? _IsArabic;
        /// <summary>
        /// Set only by a failing RunCommand and cleared only by ClearError, so it stays true
        /// through later successful commands.
        /// </summary>
        bool _HasError = false;
        /// <summary>
        /// SQL text of the most recent failing RunCommand. Each new failure overwrites it.
        /// </summary>
        string _LastRunCommandErrorProneSQL = "";
        /// <summary>
        /// Full exception text (ToString, with stack trace) of the most recent failing RunCommand.
        /// </summary>
        string _LastRunCommandErrorProneException = "";
        #endregion

        #region constractor
        /// <summary>
        /// A null or empty server leaves the object unconnected without raising an error. Otherwise
        /// Connect's bool result is discarded, so callers should test IsConnected after
        /// construction.
        /// </summary>
        public TDbBrowser(string DatabaseServer, string DatabaseName, string UserName, string Password, string SysDBName)
        {
            if (string.IsNullOrEmpty(DatabaseServer))
                return;

            Connect(DatabaseServer, DatabaseName, UserName, Password, SysDBName);
        }
        #endregion

        /// <summary>
        /// جهت اتصال به بانک اطلاعاتی
        /// </summary>
        public bool Connect(string DatabaseServer, string DatabaseName = "", string UserName = "", string Password = "", string SysDBName = "__Sys__")
        {
            // Stored before the open is attempted, so a failed Connect still changes the system
            // database name used by Workspaces.
            _SysDBName = SysDBName;
            // Any previous connection is disposed first, so a failed Connect leaves the object
            // disconnected rather than still on the old connection.
            if (_Connection != null)
            {
                _Connection.Dispose();
                _Connection = null;
            }
            var ConnectionStringBuilder = new SqlConnectionStringBuilder();
            // An empty or null user name selects Windows integrated security. The UserID and
            // Password properties are still assigned in both cases.
            ConnectionStringBuilder.IntegratedSecurity = string.IsNullOrEmpty(UserName);
            ConnectionStringBuilder.DataSource = DatabaseServer;
            ConnectionStringBuilder.UserID = UserName;
            ConnectionStringBuilder.Password = Password;
            ConnectionStringBuilder.InitialCatalog = DatabaseName;
            // Lets encryption proceed with a server certificate that is not chain-validated, for
            // example a self-signed one.
            ConnectionStringBuilder.TrustServerCertificate = true;

            // Any exception, from building the connection or from Open, is swallowed. The result
            // is false with _Connection null, and the exception details are not kept.
            try
            {
                _Connection = new SqlConnection(ConnectionStringBuilder.ToString());

                _Connection.Open();
            }
            catch
            {
                _Connection = null;
                return false;
            }
            // Settings are written only after the open has succeeded. The user name is passed on,
            // but SaveSelectedDbName does not store it.
            SaveSelectedDbName(DatabaseServer, UserName, Password, DatabaseName);
            return true;
        }

        /// <summary>
        /// Idempotent: calling it when already disconnected does nothing, and it always returns
        /// true.
        /// </summary>
        public bool Disconnect()
        {
            if (_Connection != null)
            {
                _Connection.Dispose();
                _Connection = null;
            }
            return true;
        }

        /// <summary>
        /// وضعیت اتصال یا عدم اتصال به پایگاه داده مشخص میشود
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _Connection != null;
            }
        }

        /// <summary>
        /// Persists the server and password to Settings.Default, and the database as the current
        /// one unless it is the configured system database. DbUserName is accepted but not written.
        /// It is virtual, so an override can replace this persistence step for both Connect and
        /// ChangeDatabase.
        /// </summary>
        protected virtual void SaveSelectedDbName(string DbServer, string DbUserName, string DbPassword, string DbDatabase)
        {
            Settings.Default.LanlafenDBServer = DbServer;
            Settings.Default.LanlafenDBPassword = DbPassword;
            // The comparison ignores case through ToLower. For example, DbDatabase "__SYS__"
            // against a setting of "__Sys__" gives "__sys__" on both sides, so LanlafenCurrentDB
            // keeps its old value. DbDatabase must not be null here.
            if (DbDatabase.ToLower() != Settings.Default.LanlafenSysDBName.ToLower())
            {
                Settings.Default.LanlafenCurrentDB = DbDatabase;
            }
            // Save writes the values to the settings store; without it the changes would last only
            // for the running process.
            Settings.Default.Save();
        }

        /// <summary>
        /// نام بانکهای تعریف شده در مشخصات بانک
        /// </summary>
        public LanlafenWorkspace[] Workspaces
        {
            // Returns an empty array when not connected. Otherwise it lists only the workspaces
            // whose Id appears in the __TaxPayerWorkSpace__ table of the system database.
            get
            {
                var list = new List<LanlafenWorkspace>();
                if (IsConnected)
                {
                    // The Database column is the file name without extension, cut from MdbPath
                    // between its last backslash and its last dot. For example, "C:\Data\Shop.mdb"
                    // has length 16, and its reverse has the first '\' at 9 and the first '.' at
                    // 4. The start is 16-9+2 = 9 and the length is 9-4-1 = 4, which gives "Shop".
                    using (var ds = new SqlDataAdapter(
                        $"SELECT id as [Id],name as [Name] ,SUBSTRING(MdbPath,LEN(MdbPath)-CHARINDEX('\\',REVERSE(MdbPath))+2,CHARINDEX('\\',REVERSE(MdbPath))-CHARINDEX('.',REVERSE(MdbPath))-1) as [Database] FROM [{_SysDBName}].[dbo].[__WorkSpace__]  where Id in (select WSId from [{_SysDBName}].[dbo].[__TaxPayerWorkSpace__])",
                        _Connection))
                    {
                        // Ar is false for every row, so each Name goes through
                        // LanlafenDecoder.DecodeOnlyLanlafenStrings with all four flags true. The
                        // IsArabic property is not read here.
                        var Ar = false;
                        var dt = new DataTable();
                        ds.Fill(dt);
                        // Id is converted with int.Parse on its string form, so a non-numeric or
                        // null Id value throws out of the getter.
                        foreach (DataRow dr in dt.Rows)
                        {
                            list.Add(new LanlafenWorkspace()
                            {
                                Id = int.Parse(dr["Id"].ToString()),

                                Name = Ar ? dr["Name"].ToString() : LanlafenDecoder.DecodeOnlyLanlafenStrings(dr["Name"].ToString(), true, true, true, true),
                                Database = dr["Database"].ToString()
                            });
                        }
                    }
                }
                return list.ToArray();
            }
        }



        /// <summary>
        /// برای بررسی اینکه آیا بانک اطلاعاتی کاراکترهای عربی دارد
        /// </summary>
        public bool IsArabic
        {
            get
            {
                // Runs the collation query once per object and then returns the cached value. The
                // value reflects the server-level collation from SERVERPROPERTY, not the current
                // database's collation.
                if (_IsArabic.HasValue)
                    return _IsArabic.Value;
                bool res = false;
                // CONVERT to varchar with no length keeps at most 30 characters of the collation
                // name before CHARINDEX searches it for "arabic". A null _Connection makes
                // ExecuteScalar throw.
                object resObj = new SqlCommand("select CHARINDEX('arabic', CONVERT(varchar, SERVERPROPERTY('collation')))", _Connection).ExecuteScalar();
                int i = Convert.ToInt32(resObj);
                // CHARINDEX returns the 1-based position of the match, or 0 when it is absent, so
                // any position of 1 or more means Arabic.
                res = i >= 1;
                _IsArabic = res;
                return res;
            }
        }


        /// <summary>
        /// استخراج حافظه مالیاتی بانک
        /// </summary>
        /// <returns > حافظه مالیاتی بانک / رشته خالی </returns>
        public string GetTaxMemoryId()
        {
            // The table name is not qualified, so it is read from whatever database the connection
            // is currently using. Only the first row's TaxMemory is returned. A DBNull value
            // becomes "" through ToString, and an empty table also yields "".
            using (var ds = new SqlDataAdapter("SELECT TaxMemory FROM [__CompanyInfo__]", _Connection))
            {
                var dt = new DataTable();
                ds.Fill(dt);
                if (dt.Rows.Count > 0)
                {
                    return (dt.Rows[0]["TaxMemory"]).ToString();
                }
            }
            return "";
        }

        /// <summary>
        /// دریافت عملیاتهای مودی بر مبنای شمار مالیاتی
        /// </summary>
        /// <param name="taxId">شمارۀ مالیاتی مورد نظر</param>
        /// <param name="sandbox">تست</param>
        /// <returns> در صورت یافتن موردی خروجی حاوی موارد یافته شده خواهد بود</returns>
        public List<string> GetTaxPayersRepOpsByTaxId(string taxId, bool sandbox)
        {
            // Returns the column values of the newest matching row (highest Id), each turned into
            // a string in column order. DBNull values become "". It returns an empty list when
            // nothing matches.
            var res = new List<string>();
            // The sandbox flag is written into the SQL text as the literal 0 or 1, while the tax
            // id goes in as a parameter, with null replaced by "".
            var isSandbox = sandbox ? 1 : 0;
            var command = new SqlCommand($"select top 1 * from __TaxPayersRepOps__ where taxId = @taxId AND IsSandbox = {isSandbox} ORDER BY Id DESC", _Connection);
            command.Parameters.AddWithValue("@taxId", taxId ?? "");

            var reader = command.ExecuteReader();
            while (reader.Read())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    res.Add(reader.GetValue(i).ToString());
                }
            }
            // The reader must be closed before another command runs on this connection, because
            // SqlConnection allows only one open reader at a time unless multiple active result
            // sets are enabled.
            reader.Close();
            return res;
        }

        /// <summary>
        /// بروز رسانی فاکتور مشخص شده
        /// </summary>
        /// <param name="TaxId">شمارنده مالیاتی</param>
        /// <param name="status">وضعیت استعلام - در صورت برگشتن نتیجه استعلام</param>
        /// <param name="UId">شنارۀ یکتا - در صورت برگشتن نتیجه استعلام</param>
        /// <param name="RefNum">شمارۀ مرجع - در صورت برگشتن نتیجه استعلام</param>
        /// <param name="sandbox">تست</param>
        /// <returns>نتیجۀ عملیات</returns>
        public RServiceResult<bool> UpdateTaxPayersRepOpsByTaxID(string TaxId, string status, string UId, string RefNum, bool sandbox)
        {
            // Updates every row with this TaxId and sandbox flag, not just the newest one. Success
            // means at least one row changed. Zero rows gives false with a "not found" message
            // that includes TaxId, and any exception gives false with the exception text.
            try
            {
                var isSandbox = sandbox ? 1 : 0;
                var command = new SqlCommand()
                {
                    CommandText = "update __TaxPayersRepOps__ set Status = @Status, UId = @UId, RefNum=@RefNum where TaxId = @TaxId AND IsSandbox = @IsSandbox "
                };
                // A null status, UId or RefNum becomes a parameter whose value counts as not
                // supplied. ExecuteNonQuery then throws, and the catch below turns that into a
                // false result.
                command.Parameters.AddWithValue("Status", status);
                command.Parameters.AddWithValue("UId", UId);
                command.Parameters.AddWithValue("RefNum", RefNum);
                command.Parameters.AddWithValue("TaxId", TaxId);
                command.Parameters.AddWithValue("IsSandbox", isSandbox);
                command.Connection = _Connection;
                var countResult = command.ExecuteNonQuery();
                return new RServiceResult<bool>(countResult > 0, countResult == 0 ? "فاکتور متناظر یافت نشد: " + TaxId : null);
            }
            catch (Exception exception)
            {
                return new RServiceResult<bool>(false, exception.ToString());
            }
        }

        /// <summary>
        /// ثبت فاکتور جدید
        /// </summary>
        /// <param name="spid"> شمارۀ فاکتور </param>
        /// <param name="taxid">شمارۀ مالیاتی</param>
        /// <param name="status">وضعیت استعلام اگر انجام دادید وگر نه SENT</param>
        /// <param name="SDesc">پیام را نیز وارد کنید تا کاربر متوجه علت شکست عمل ثبت گردش فاکتور، شود</param>
        /// <param name="CreatDate">اگر ما در حال ارسال فاکتوری هستیم تاریخ مربوط به همین حالا را وارد کنید و گر نه تاریخ مربوط به زمان استعلام را وارد کنید</param>
        /// <param name="UId">شماره یکتا -  در صورت استعلام وارد کنید تا در دسترس باشد وگر نه رشته خالی وارد کنید</param>
        /// <param name="RefNum">شماره مرجع - در صورت تعلام وارد کنید و گر نه وردی خالی برای پر نشدن جدول - وارد کنید</param>
        /// <param name="FPId">شمارۀ دورۀ مالی - حتما صحیح انتخاب شود، بر مبنای همین مورد فاکتور های دیگر انتخاب می شوند</param>
        /// <param name="Ins">شمارۀ استعلام علاوه بر استعال در همین جدول نیز ثبت شود</param>
        /// <param name="IrTaxId">شمارۀ رسمی امضای الکترونیکی</param>
        /// <param name="sanxbox">تست</param>
        /// <returns>نتیجۀ عملیات</returns>
        public RServiceResult<bool> InsertTaxPayersRepOps(int spid, string taxid, string status, string SDesc, long CreatDate, string UId, string RefNum, int FPId, int Ins, string IrTaxId, bool sanxbox)
        {
            // Runs three steps in order. It checks that factor spid exists in financial period
            // FPId, picks the next Id as MAX(id)+1, and then inserts one row. The thirteen
            // positional values in the INSERT must match the column order of __TaxPayersRepOps__.
            // Every failure comes back as a false RServiceResult rather than an exception.
            var DateTime1970 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            try
            {

                // spid and FPId are ints formatted into the SQL text. The query returns the
                // factor's Id, or null when no row matches.
                var faktorCck =  new SqlCommand($"SELECT Id FROM __SPFactor__ WHERE Id = {spid} AND FPId = {FPId}", _Connection).ExecuteScalar();
                // A null (no row) or DBNull scalar is treated as 0, and 0 leads to the "factor not
                // found" result below.
                var countCheck = faktorCck != DBNull.Value && faktorCck != null ? Convert.ToInt32(faktorCck.ToString()) : 0;
                if (countCheck == 0)
                {
                    return new RServiceResult<bool>(false, $"فاکتور متناظر یافت نشد، شناسهٔ فاکتور: {spid} شناسهٔ دورهٔ مالی: {FPId}");
                }

                // Replaced with "" because a null parameter value would count as not supplied and
                // make the insert fail.
                IrTaxId ??= "";

                var q = new SqlCommand("SELECT MAX(id) FROM __TaxPayersRepOps__", _Connection);
                var res = q.ExecuteScalar();
                // An empty table makes MAX return DBNull, which is treated as 0, so the first Id
                // is 1. If the current maximum is 41, the new Id is 42.
                var count = Convert.ToInt32((res != DBNull.Value && res != null ? Convert.ToInt32(res.ToString()) : 0) + 1);
                var isSandbox = sanxbox ? 1 : 0;

                var command = new SqlCommand()
                {
                    CommandText = "insert into __TaxPayersRepOps__ values (@id,@SPId,@TaxId,@Status,@SDesc,@CreatDate,@UId,@RefNum,@FPId,@IrTaxId,@IsSandbox,@Ins,@inno)"
                };
                command.Parameters.AddWithValue("id", count);
                command.Parameters.AddWithValue("SPId", spid);
                command.Parameters.AddWithValue("TaxId", taxid);
                command.Parameters.AddWithValue("Status", status);
                command.Parameters.AddWithValue("SDesc", SDesc);
                // CreatDate counts seconds since 1970-01-01 00:00:00, and no time-zone conversion
                // is applied. For example, 86400 becomes 1970-01-02 00:00:00.
                command.Parameters.AddWithValue("CreatDate", DateTime1970.AddSeconds(CreatDate));
                command.Parameters.AddWithValue("UId", UId);
                command.Parameters.AddWithValue("RefNum", RefNum);
                command.Parameters.AddWithValue("FPId", FPId);
                command.Parameters.AddWithValue("IrTaxId", IrTaxId);
                command.Parameters.AddWithValue("IsSandbox", isSandbox);
                command.Parameters.AddWithValue("Ins", Ins);
                // Takes the ten characters at indexes 11 to 20 of taxid and parses them as a
                // base-16 number. For example, "00000001F4" gives 500. A taxid shorter than 21
                // characters, or non-hex characters, throws, and the catch returns false.
                command.Parameters.AddWithValue("inno", taxid == "" ? null : (object)Convert.ToInt64(taxid.Substring(11, 10), 16));
                command.Connection = _Connection;
                var affRows = command.ExecuteNonQuery();
                // Success carries an empty message. A zero affected-row count is reported with a
                // "no row created" message.
                if (affRows > 0)
                    return new RServiceResult<bool>(true, "");
                else
                    return new RServiceResult<bool>(false, "هیچ سطری ایجاد نشد.");
            }
            catch (Exception exception)
            {
                return new RServiceResult<bool>(false, exception.ToString());
            }
        }

        /// <summary>
        ///  به منظور ثبت مجدد سندهایی که در ارسال به استعلام با خطا روبرو شده اند
        /// </summary>
        /// <param name="TaxId">شمارۀ مالیاتی</param>
        /// <returns>نتیجۀ عملیات مذکور</returns>
        public RServiceResult<bool> DeleteTaxPayersRepOpsByTaxID(string TaxId, bool sandbox)
        {
            // Deletes only rows marked 'FAILED' for this tax id and sandbox flag, so those
            // documents can be submitted again. It reports true even when no row matched. A null
            // TaxId is sent as "".
            try
            {
                var isSandbox = sandbox ? 1 : 0;
                var command = new SqlCommand($"DELETE FROM __TaxPayersRepOps__ WHERE Status = 'FAILED' AND taxId = @taxId AND IsSandbox = {isSandbox}", _Connection);
                command.Parameters.AddWithValue("@taxId", TaxId ?? "");
                command.ExecuteNonQuery();
                return new RServiceResult<bool>(true, "");
            }
            catch (Exception exception)
            {
                return new RServiceResult<bool>(false, exception.ToString());
            }
        }

        /// <summary>
        /// نام بانکهای سیستمی
        /// </summary>
        public string[] Databases
        {
            // Lists every database on the server through sp_databases, reading its DATABASE_NAME
            // column. It returns an empty array when not connected.
            get
            {
                var list = new List<string>();
                if (IsConnected)
                {
                    using (var ds = new SqlDataAdapter("EXEC sp_databases;", _Connection))
                    {
                        var dt = new DataTable();
                        ds.Fill(dt);
                        foreach (DataRow dr in dt.Rows)
                        {
                            list.Add(dr["DATABASE_NAME"].ToString());
                        }
                    }
                }
                return list.ToArray();
            }
        }
        /// <summary>
        /// نام بانکهای سیستمی
        /// </summary>
        public static string[] EnumerateDatabases(string DbServer, string DbDatabase, string DbUserName, string DbPassword, out string expStr)
        {
            // Opens its own temporary connection, closed by the using block, and touches neither
            // the instance connection nor the settings. On success expStr stays "". On failure
            // expStr holds the exception text, and the array holds whatever names were read before
            // the error.
            expStr = "";
            var list = new List<string>();

            var ConnectionStringBuilder = new SqlConnectionStringBuilder();
            ConnectionStringBuilder.IntegratedSecurity = string.IsNullOrEmpty(DbUserName);
            ConnectionStringBuilder.DataSource = DbServer;
            ConnectionStringBuilder.UserID = DbUserName;
            ConnectionStringBuilder.Password = DbPassword;
            ConnectionStringBuilder.InitialCatalog = DbDatabase;
            ConnectionStringBuilder.TrustServerCertificate = true;

            try
            {
                using (var _connection = new SqlConnection(ConnectionStringBuilder.ToString()))
                {
                    _connection.Open();
                    using (var ds = new SqlDataAdapter("EXEC sp_databases;", _connection))
                    {
                        var dt = new DataTable();
                        ds.Fill(dt);
                        foreach (DataRow dr in dt.Rows)
                        {
                            list.Add(dr["DATABASE_NAME"].ToString());
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                expStr = exp.ToString();
            }
            return list.ToArray();
        }
        /// <summary>
        /// جهت تغییر دادن بانک اطلاعاتی بعد از اتصال
        /// </summary>
        public virtual bool ChangeDatabase(string DbServer, string DbUserName, string DbPassword, string DbDatabase)
        {
            // Switches the catalog on the existing connection. DbServer, DbUserName and DbPassword
            // are used only for SaveSelectedDbName; no reconnection is made. It returns false when
            // not connected or when the switch throws, and settings are saved only after a
            // successful switch.
            if (IsConnected)
            {
                try
                {
                    _Connection.ChangeDatabase(DbDatabase);
                }
                catch
                {
                    return false;
                }
                SaveSelectedDbName(DbServer, DbUserName, DbPassword, DbDatabase);
                return true;
            }
            return false;
        }

        /// <summary>
        /// نام جدولهای موجود در بانک اطلاعاتی فعلی
        /// </summary>
        public string[] Tables
        {
            get
            {
                var list = new List<string>();
                // User tables (sysobjects type 'U') of the current database, sorted by name. It
                // returns an empty array when not connected or when no database is selected.
                if (IsConnected && !string.IsNullOrEmpty(_Connection.Database))
                {
                    using (var ds = new SqlDataAdapter("SELECT o.name AS TableName FROM sysobjects o WHERE o.type = 'U' ORDER BY o.name", _Connection))
                    {
                        var dt = new DataTable();
                        ds.Fill(dt);
                        foreach (DataRow dr in dt.Rows)
                        {
                            list.Add(dr["TableName"].ToString());
                        }
                    }
                }
                return list.ToArray();
            }
        }
        /// <summary>
        /// دریافت نام جدولهائی که به یک جدول مشخص خارجی ایشان وابسته هستند
        /// </summary>
        /// <param name="TableName">نام جدول مشخص</param>
        /// <returns></returns>
        public string[] GetTablesDependentTo(string TableName)
        {
            // Works in two steps. It resolves TableName to its object id, then lists the tables
            // whose foreign keys reference that id. Each name appears once because of GROUP BY,
            // and names come out sorted.
            var list = new List<string>();
            if (IsConnected && !string.IsNullOrEmpty(_Connection.Database))
            {
                // Stays "0" when the name is not found. That value is then used as the referenced
                // object id in the second query.
                var id = "0";
                using (var ds = new SqlDataAdapter("SELECT id as id FROM sysobjects WHERE name =@TableName", _Connection))
                {
                    ds.SelectCommand.Parameters.AddWithValue("@TableName", TableName ?? "");
                    var dt = new DataTable();
                    ds.Fill(dt);
                    // When several objects share the name, only the first returned row's id is
                    // kept.
                    foreach (DataRow dr in dt.Rows)
                    {
                        id = dr["id"].ToString();
                        break;
                    }
                }

                // The WHERE on f.rkeyid drops rows where the LEFT JOINs found no key, so only
                // tables with a referencing foreign key remain.
                using (var ds = new SqlDataAdapter(string.Format("SELECT  o.name AS TableName FROM sysobjects o LEFT JOIN sysreferences r ON o.id=r.fkeyid LEFT JOIN sysforeignkeys f ON r.constid=f.constid WHERE f.rkeyid = {0} GROUP BY o.name ORDER BY o.name", id), _Connection))
                {
                    var dt = new DataTable();
                    ds.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        list.Add(dr["TableName"].ToString());
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// نام و نوع فیلدهای یک جدول
        /// </summary>
        public SFieldInfo[] GetFieldsNameType(string TableName)
        {
            // Loads the primary and foreign keys first, then reads the columns in their defined
            // order (colorder) and marks each one with that key information. It returns an empty
            // array when TableName is empty, when not connected, or when no database is selected.
            var list = new List<SFieldInfo>();
            if (IsConnected && !string.IsNullOrEmpty(TableName) && IsConnected && !string.IsNullOrEmpty(_Connection.Database))
            {
                var PKeys = GetPrimaryKeys(TableName);
                var forignKeys = GetForignKeys(TableName);

                // syscolumns.length is the storage size in bytes, so FieldSize for an nvarchar(50)
                // column reads "100".
                using (var ds = new SqlDataAdapter("SELECT c.name as FieldName, c.length as FieldLength, t.name as DataType FROM syscolumns c INNER JOIN sysobjects o on o.id= c.id LEFT JOIN systypes t on t.xusertype=c.xtype where o.name = @TableName ORDER BY c.colorder", _Connection))
                {
                    ds.SelectCommand.Parameters.AddWithValue("@TableName", TableName);
                    var dt = new DataTable();
                    ds.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        var FieldName = dr["FieldName"].ToString();
                        bool FKey = false;
                        string RelatedTables = "";

                        // A column counts as a foreign key if any related-table entry maps it in
                        // RelatedColumns. The name of each such table is appended, followed by a
                        // newline.
                        foreach (var FK in forignKeys)
                        {
                            string RelatedColumn;
                            if (FK.RelatedColumns.TryGetValue(FieldName, out RelatedColumn))
                            {
                                FKey = true;
                                RelatedTables += FK.RelatedTable + Environment.NewLine;
                            }
                        }
                        if (FKey)
                        {
                            // Removes the trailing newline. This is done only when FKey is true,
                            // because otherwise RelatedTables is empty and the Substring length
                            // would be negative. For two related tables A and B the result is "A"
                            // + newline + "B".
                            RelatedTables = RelatedTables.Substring(0, RelatedTables.Length - Environment.NewLine.Length);
                        }


                        list.Add(new SFieldInfo()
                        {
                            Name = FieldName,
                            FieldSize = dr["FieldLength"].ToString(),
                            DataType = dr["DataType"].ToString(),
                            IsPrimary = Array.IndexOf(PKeys, FieldName) != -1,   /// آیا از کلیدهای اصلی این جدول است
                            IsForeignKey = FKey,  /// آیا از کلیدهای خارجی به جدول دیگر است
                            RelatedTables = RelatedTables,
                        });
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// نام محدودیتی که کلید خارجی عالامت زده شده  1 تا یک رکورد 10 تا 2 رکورد
        /// نه‌تنها بر روی جدول ایجاد محدودیت کرده‌اند بلکه ویژگی CASCADE را نیز بر روی ایشان فعال کرده‌اند
        /// </summary>
        public string GetDeleteUpdateRuleConstraint(string TableName, string ForeignKey, string RelatedTable, string RelatedField, int ConstraintIndex, out bool DeleteRuleIsCascade, out bool UpdateRuleIsCascade)
        {
            // Resolves the table, foreign key column, related table and related column to catalog
            // ids; each lookup gives -1 when unresolved. It then lists the constraints that link
            // exactly that column pair and picks the one at the 0-based ConstraintIndex. Finally
            // it reads that constraint's update and delete rules. It returns the constraint name,
            // or null with both flags false.
            DeleteRuleIsCascade = UpdateRuleIsCascade = false;
            var TableId = GetTableId(TableName);
            var FieldId = GetFieldColId(TableId, ForeignKey);
            var RelatedTableId = GetTableId(RelatedTable);
            var RelatedFieldId = GetFieldColId(RelatedTableId, RelatedField);

            using (var ds = new SqlDataAdapter(string.Format("SELECT o.name AS ConstraintName FROM sysforeignkeys f LEFT JOIN sysobjects o ON f.constid=o.id WHERE f.fkeyid={0} AND f.fkey={1} AND f.rkeyid={2} AND f.rkey={3}", TableId, FieldId, RelatedTableId, RelatedFieldId), _Connection))
            {
                var dt = new DataTable();
                ds.Fill(dt);
                // An index at or beyond the row count returns null. The index must not be
                // negative, because Rows[-1] throws.
                if (ConstraintIndex < dt.Rows.Count)
                {
                    var dr = dt.Rows[ConstraintIndex];
                    // Looks the rules up by constraint name only, so when several schemas hold the
                    // same name, the first returned row decides.
                    using (var ds_ = new SqlDataAdapter("SELECT UPDATE_RULE, DELETE_RULE FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS   WHERE CONSTRAINT_NAME=@ConstraintName", _Connection))
                    {
                        ds_.SelectCommand.Parameters.AddWithValue("@ConstraintName", dr["ConstraintName"]);
                        var dt_ = new DataTable();
                        ds_.Fill(dt_);

                        foreach (DataRow dr_ in dt_.Rows)
                        {
                            // A flag is true only when the rule text is exactly "CASCADE". Other
                            // rules, such as "NO ACTION", leave it false.
                            UpdateRuleIsCascade = dr_["UPDATE_RULE"].ToString() == "CASCADE";
                            DeleteRuleIsCascade = dr_["DELETE_RULE"].ToString() == "CASCADE";
                            return dr["ConstraintName"].ToString();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns -1 when not connected, when no database is selected, when no object has the
        /// name, or when more than one object has it, since exactly one row is required. The direct
        /// (int) cast matches the int type of sysobjects.id.
        /// </summary>
        public int GetTableId(string TableName)
        {
            var res = -1;
            if (IsConnected && !string.IsNullOrEmpty(_Connection.Database))
            {
                using (var ds = new SqlDataAdapter("SELECT o.id as TableId FROM sysobjects o where o.name = @TableName", _Connection))
                {
                    ds.SelectCommand.Parameters.AddWithValue("@TableName", TableName ?? "");
                    var dt = new DataTable();
                    ds.Fill(dt);
                    if (dt.Rows.Count == 1)
                    {
                        res = (int)dt.Rows[0]["TableId"];
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Returns -1 unless exactly one column of object TableId has that name. Convert.ToInt32 is
        /// used because syscolumns.colid is a smallint, so it comes back boxed as a short and a
        /// direct (int) cast would throw.
        /// </summary>
        private int GetFieldColId(int TableId, string FieldName)
        {
            int res = -1;
            if (IsConnected && !string.IsNullOrEmpty(_Connection.Database))
            {
                using (var ds = new SqlDataAdapter(string.Format("SELECT c.colid as FieldColId FROM syscolumns c where c.id = {0} AND c.name=@FieldName", TableId), _Connection))
                {
                    ds.SelectCommand.Parameters.AddWithValue("@FieldName", FieldName ?? "");
                    var dt = new DataTable();
                    ds.Fill(dt);
                    if (dt.Rows.Count == 1)
                    {
                        res = Convert.ToInt32(dt.Rows[0]["FieldColId"]);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// کلید های خارجی یک جدول
        /// </summary>
        public SForeignKeyInfo[] GetForignKeys(string TableName)
        {
            // Builds one SForeignKeyInfo per referenced table. Each foreign key column of
            // TableName is resolved to its local column name and to the referenced table and
            // column names, and that pair is added to the entry for the referenced table.
            var list = new List<SForeignKeyInfo>();
            if (IsConnected && !string.IsNullOrEmpty(_Connection.Database))
            {
                var TableId = GetTableId(TableName);
                // Includes keyno in the grouping so that a composite key yields one row per column
                // pair. The LEFT JOINs also return one row with null key columns for a table that
                // has no foreign keys.
                using (var ds = new SqlDataAdapter("SELECT f.fkey AS ForeignFieldColId, f.rkeyid AS RelatedTableID, f.rkey AS RelatedFieldColId, f.constid AS ConstraintID FROM sysobjects o LEFT JOIN sysreferences r ON o.id=r.fkeyid LEFT JOIN sysforeignkeys f ON r.constid=f.constid WHERE o.name=@TableName GROUP BY f.rkeyid, f.fkey, f.rkey, f.constid, f.keyno ORDER BY f.rkeyid, f.constid", _Connection))
                {
                    ds.SelectCommand.Parameters.AddWithValue("@TableName", TableName ?? "");
                    var dt = new DataTable();
                    ds.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Skips those null rows: DBNull turns into "" through ToString.
                        if (!string.IsNullOrEmpty(dr["ForeignFieldColId"].ToString()))
                        {
                            string ForeignKey = "";
                            // TableId comes from GetTableId. If it is -1, no column matches and
                            // ForeignKey stays "".
                            using (var ds_ = new SqlDataAdapter(string.Format("SELECT name AS ForeignKey FROM syscolumns WHERE id={0} AND colid={1}", TableId, dr["ForeignFieldColId"]), _Connection))
                            {
                                var dt_ = new DataTable();
                                ds_.Fill(dt_);
                                foreach (DataRow dr_ in dt_.Rows)
                                {
                                    ForeignKey = dr_["ForeignKey"].ToString();
                                }
                            }
                            // Both sysobjects and syscolumns are filtered by the same referenced
                            // object id, so each row pairs the referenced table's name with the
                            // matched column's name.
                            using (var ds_ = new SqlDataAdapter(string.Format("SELECT o.name AS RelatedTable, c.name AS RelatedColumn FROM sysobjects o , syscolumns c WHERE o.id={0} AND c.id={0} AND c.colid={1} ", dr["RelatedTableID"], dr["RelatedFieldColId"]), _Connection))
                            {
                                var dt_ = new DataTable();
                                ds_.Fill(dt_);
                                foreach (DataRow dr_ in dt_.Rows)
                                {
                                    string RelatedTable = dr_["RelatedTable"].ToString();
                                    string RelatedColumn = dr_["RelatedColumn"].ToString();
                                    SForeignKeyInfo FKInfo = null;
                                    // Linear search by table name, so two constraints pointing at
                                    // the same table, for example both to Customers, are merged
                                    // into one entry.
                                    foreach (var FK in list)
                                    {
                                        if (FK.RelatedTable == RelatedTable)
                                        {
                                            FKInfo = FK;
                                            break;
                                        }
                                    }
                                    if (FKInfo == null)
                                    {
                                        FKInfo = new SForeignKeyInfo(RelatedTable);
                                        list.Add(FKInfo);
                                    }
                                    FKInfo.AddRelatedColumns(ForeignKey, RelatedColumn);
                                }
                            }
                        }
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// آیا از کلیدهای اصلی این جدول است
        /// </summary>
        public bool IsPrimaryKey(string TableName, string FieldName)
        {
            // Uses Array.IndexOf, which compares with string equality, so the match is exact and
            // case-sensitive.
            var keys = GetPrimaryKeys(TableName);
            return Array.IndexOf(keys, FieldName) != -1;
        }
        /// <summary>
        /// کلید های اصلی یک جدول
        /// </summary>
        public string[] GetPrimaryKeys(string TableName)
        {
            var list = new List<string>();


            ///  شناسه جدول
            var TableIdCommand = "SELECT o.id as TableId FROM sysobjects o where o.name = @TableName";
            // Repeats GetTableId's lookup inline but without the IsConnected check, so an open
            // connection is required. The id stays -1 unless exactly one object has the name, and
            // -1 skips the key query, giving an empty array.
            var TableId = -1;
            using (var ds = new SqlDataAdapter(TableIdCommand, _Connection))
            {
                ds.SelectCommand.Parameters.AddWithValue("@TableName", TableName ?? "");
                var dt = new DataTable();
                ds.Fill(dt);
                if (dt.Rows.Count == 1)
                {
                    TableId = (int)dt.Rows[0]["TableId"];
                }
            }


            if (TableId != -1)
            {
                // Links each column to its index keys, then to the index, then to the PK
                // constraint object, which has the same name as the index and has the table as
                // parent. Names come back in the row order the server returns.
                using (var ds = new SqlDataAdapter(string.Format("SELECT c.name as FieldName FROM syscolumns c LEFT JOIN sysindexkeys ik on c.colid=ik.colid AND c.id=ik.id LEFT JOIN  sysindexes i ON i.id=ik.id AND i.indid = ik.indid LEFT JOIN sysobjects o ON i.name=o.name WHERE o.xtype='PK' AND o.parent_obj={0}", TableId), _Connection))
                {
                    var dt = new DataTable();
                    ds.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        list.Add(dr["FieldName"].ToString());
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// نوشتن و اجرای فرمان مخصوص بانک اطلاعاتی
        /// </summary>
        public bool RunCommand(string strQuery)
        {
            // Runs the text with no parameters. Success or failure is reported as in the private
            // overload.
            return RunCommand(strQuery, new SqlParameter[0]);
        }

        /// <summary>
        /// Returns true after ExecuteNonQuery completes. It returns false without touching the
        /// error state when not connected or no database is selected. It returns false and records
        /// the SQL and exception text when the command throws.
        /// </summary>
        private bool RunCommand(string strQuery, SqlParameter[] Parameters)
        {
            if (IsConnected && !string.IsNullOrEmpty(_Connection.Database))
            {
                try
                {
                    using (var Cmd = new SqlCommand(strQuery, _Connection))
                    {
                        // A SqlParameter can belong to only one command's collection. The arrays
                        // passed in here are freshly created by each caller.
                        Cmd.Parameters.AddRange(Parameters);
                        Cmd.ExecuteNonQuery();
                    }
                    return true;
                }
                catch (Exception exp)
                {
                    _LastRunCommandErrorProneSQL = strQuery;
                    _LastRunCommandErrorProneException = exp.ToString();
                    _HasError = true;
                }
            }
            return false;
        }

        /// <summary>
        /// آیا فرامین قبلی که اجرا کرده بودی مشکلی داشت
        /// </summary>
        public bool HasError(out string LastRunCommandErrorProneSQL, out string LastRunCommandErrorProneException)
        {
            // Returns the flag together with the last failing SQL and exception text, which are ""
            // when no failure has been recorded since construction or ClearError.
            LastRunCommandErrorProneSQL = _LastRunCommandErrorProneSQL;
            LastRunCommandErrorProneException = _LastRunCommandErrorProneException;
            return _HasError;
        }

        public void ClearError()
        {
            // Resets both texts and the flag. Nothing else clears them.
            _LastRunCommandErrorProneSQL = _LastRunCommandErrorProneException = "";
            _HasError = false;
        }

        /// <summary>
        /// آیا یک جدول خاص بانک وجود دارد
        /// </summary>
        public bool ExistsTable(string TableName)
        {
            // A TOP 0 query reads no rows but still fails when the name does not resolve. Any
            // failure, including errors other than a missing table, is reported as false.
            // TableName goes into the SQL as given, so it may carry a schema and brackets, such as
            // "[dbo].[Customers]".
            if (IsConnected)
            {
                using (var ds = new SqlDataAdapter(string.Format("SELECT TOP 0 * FROM {0}", TableName), _Connection))
                {
                    var dt = new DataTable();
                    try
                    {
                        ds.Fill(dt);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            // Unlike the lookup members, this throws when not connected instead of returning
            // false.
            throw new Exception("Database connection is invalid.");
        }

        /// <summary>
        /// آیا یک بانک خاص بانک وجود دارد
        /// </summary>
        public bool ExistsDatabase(string DatabaseName)
        {
            // Tests existence by switching to the target with USE and then switching back to the
            // remembered database. A missing database makes RunCommand fail, which also sets the
            // error state that HasError reports. A null connection, or no selected database, also
            // yields false.
            try
            {
                var currentDatabase = _Connection.Database;
                var exists = RunCommand(string.Format("USE {0}", DatabaseName));
                _Connection.ChangeDatabase(currentDatabase);
                return exists;
            }
            catch
            {
                return false;
            }
        }

        public bool InsertStringRecord(string TableName, params string[] FieldValues)
        {
            // Builds a positional INSERT, so the values must follow the table's column order. For
            // three values the text is "INSERT INTO T VALUES(@p0,@p1,@p2)". Null values are sent
            // as "".
            var InsertQuery = string.Format("INSERT INTO {0} VALUES(", TableName);
            var Parameters = new SqlParameter[FieldValues.Length];
            for (var i = 0; i < FieldValues.Length; i++)
            {
                Parameters[i] = new SqlParameter("@p" + i, (object)FieldValues[i] ?? "");
            }
            for (var i = 0; i < FieldValues.Length - 1; i++)
            {
                InsertQuery += string.Format("@p{0},", i);
            }
            // With no values the text ends at "VALUES(", the command fails, and RunCommand returns
            // false with the error recorded.
            if (FieldValues.Length > 0)
            {
                InsertQuery += string.Format("@p{0})", FieldValues.Length - 1);
            }
            return RunCommand(InsertQuery, Parameters);
        }
        /// <summary>
        /// آیا یک رکورد خاص در جدول وجود دارد که ما می خواهیم وارد جدول مشخص کنیم
        /// لحاظ کردن مقادیری خالی یا نال برای فیلدها توسط خود کد کاربر
        /// و استفاده از کد زیر تنها برای مقادیری که کاربر لاحظ می کند
        /// </summary>
        public bool HasAlreadyBeenInserted(string TableName, params string[] FieldNameThenValues)
        {
            // Expects name, value, name, value and so on, with at least one pair, and returns true
            // as soon as one row matches all pairs. For ["A","1","B","2"], the loop adds "A=@p0
            // AND " and the last pair adds "B=@p2". Parameter numbers follow the name's index, so
            // they are even. Null values are compared as "".
            var SelectQuery = string.Format("SELECT TOP 1 * FROM {0} WHERE ", TableName);
            var Parameters = new List<SqlParameter>();
            // Processes every pair except the last, which the block below adds without a trailing
            // AND.
            for (var i = 0; i < FieldNameThenValues.Length - 2; i += 2)
            {
                SelectQuery += string.Format("{0}=@p{1} AND ", FieldNameThenValues[i], i);
                Parameters.Add(new SqlParameter("@p" + i, (object)FieldNameThenValues[i + 1] ?? ""));
            }
            if (FieldNameThenValues.Length > 1)
            {
                var LastIndex = FieldNameThenValues.Length - 2;
                SelectQuery += string.Format("{0}=@p{1}", FieldNameThenValues[LastIndex], LastIndex);
                Parameters.Add(new SqlParameter("@p" + LastIndex, (object)FieldNameThenValues[LastIndex + 1] ?? ""));
            }
            using (var ds = new SqlDataAdapter(SelectQuery, _Connection))
            {
                ds.SelectCommand.Parameters.AddRange(Parameters.ToArray());
                var dt = new DataTable();
                ds.Fill(dt);
                foreach (DataRow dr in dt.Rows)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// نام بانک مورد نظر
        /// </summary>
        public string CurrentDatabase
        {
            get
            {
                // Returns "" when not connected. Otherwise it returns the catalog the connection
                // is currently using.
                if (_Connection != null)
                    return _Connection.Database;
                return "";
            }
        }

        /// <summary>
        /// بر گرداندن رکورد های یک جدول
        /// </summary>
        public DataTable RetrieveRecords(string TableName, int Limit, string[] FieldTitles)
        {
            // Builds the column list from GetFieldsNameType in column order, wrapping each name in
            // brackets and adding an alias wherever a title is given. A Limit of -1 reads all
            // rows; any other value becomes TOP Limit. For columns Id and Name, titles ["Code",
            // ""] and Limit 10, the query is "SELECT TOP 10 [Id] as [Code], [Name] FROM T".
            var Quryfields = new StringBuilder();
            var fields = GetFieldsNameType(TableName);

            // FieldTitles must have exactly one entry per column; otherwise the result is null. A
            // null FieldTitles means no aliases.
            if (FieldTitles != null && fields.Length != FieldTitles.Length)
                return null;

            for (int i = 0; i < fields.Length; i++)
            {
                Quryfields.Append("[" + fields[i].Name + "]");
                if (FieldTitles != null && !string.IsNullOrEmpty(FieldTitles[i]))
                {
                    Quryfields.Append(" as [");
                    // Line breaks are removed from titles so the alias stays on one line inside
                    // its brackets.
                    Quryfields.Append(FieldTitles[i].Replace("\n", "").Replace("\r", ""));
                    Quryfields.Append("]");
                }
                if (i != fields.Length - 1)
                {
                    Quryfields.Append(", ");
                }
            }
            // TableName is used both for the catalog lookup and, unchanged, in FROM, so it should
            // be the bare table name that sysobjects holds.
            var Sql =
                Limit == -1 ? string.Format("SELECT {0} FROM {1}", Quryfields.ToString(), TableName) :
                    string.Format("SELECT TOP {0} {1} FROM {2}", Limit, Quryfields.ToString(), TableName);
            using (var ds = new SqlDataAdapter(Sql, _Connection))
            {
                var dt = new DataTable();
                ds.Fill(dt);
                return dt;
            }
        }
        public DataTable RetrieveRecords(string SPName, string[] ParamNames, string[] ParamValues, out Exception expRun, out TimeSpan dtTimeSpan)
        {
            dtTimeSpan = TimeSpan.Zero;
            // Mismatched array lengths return null with an explanatory exception in expRun, and
            // nothing is sent to the server.
            if (ParamNames.Length != ParamValues.Length)
            {
                expRun = new Exception("تعداد نامهای پارامترها با تعداد  مقادیر ارائه شده یکسان نیست.");
                return null;
            }
            var Sql = string.Format("EXEC [dbo].[{0}]", SPName);
            for (int i = 0; i < ParamNames.Length; i++)
            {
                if (i > 0)
                    Sql += ", ";

                Sql += Environment.NewLine;
                Sql += string.Format("{0} = @p{1}", ParamNames[i], i);
            }
            Sql += " WITH RECOMPILE";
            using (var ds = new SqlDataAdapter(Sql, _Connection))
            {
                for (int i = 0; i < ParamValues.Length; i++)
                {
                    ds.SelectCommand.Parameters.AddWithValue("@p" + i, (object)ParamValues[i] ?? "");
                }
                var dt = new DataTable();
                try
                {
                    // Only the Fill call is timed, using DateTime.Now before and after.
                    var st = DateTime.Now;
                    ds.Fill(dt);
                    var et = DateTime.Now;
                    dtTimeSpan = et - st;
                }
                catch (Exception exp)
                {
                    expRun = exp;
                    return null;
                }
                expRun = null;

                return dt;
            }
        }

        public DataTable RetrieveTableRecords(string SPName, string[] ParamNames, string[] ParamValues, out Exception expRun, out TimeSpan dtTimeSpan)
        {
            dtTimeSpan = TimeSpan.Zero;
            if (ParamNames.Length != ParamValues.Length)
            {
                expRun = new Exception("تعداد نامهای پارامترها با تعداد  مقادیر ارائه شده یکسان نیست.");
                return null;
            }
            var Sql = string.Format("SELECT * FROM [dbo].[{0}] (", SPName);
            for (int i = 0; i < ParamNames.Length; i++)
            {
                if (i > 0)
                    Sql += ", ";

                Sql += Environment.NewLine;
                Sql += string.Format("@p{0}", i);
            }
            Sql += " )";
            using (var ds = new SqlDataAdapter(Sql, _Connection))
            {
                for (int i = 0; i < ParamValues.Length; i++)
                {
                    ds.SelectCommand.Parameters.AddWithValue("@p" + i, (object)ParamValues[i] ?? "");
                }
                var dt = new DataTable();
                try
                {
                    var st = DateTime.Now;
                    ds.Fill(dt);
                    var et = DateTime.Now;
                    dtTimeSpan = et - st;
                }
                catch (Exception exp)
                {
                    expRun = exp;
                    return null;
                }
                expRun = null;

                return dt;
            }
        }

        /// <summary>
        /// Calls scalar function SPName with positional arguments. The table holds one row with a
        /// single unnamed column. ParamNames again serves only the length check.
        /// </summary>
        public DataTable RetrieveScalarRecords(string SPName, string[] ParamNames, string[] ParamValues, out Exception expRun, out TimeSpan dtTimeSpan)
        {
            dtTimeSpan = TimeSpan.Zero;
            if (ParamNames.Length != ParamValues.Length)
            {
                expRun = new Exception("تعداد نامهای پارامترها با تعداد  مقادیر ارائه شده یکسان نیست.");
                return null;
            }
            var Sql = string.Format("SELECT [dbo].[{0}] (", SPName);
            for (int i = 0; i < ParamNames.Length; i++)
            {
                if (i > 0)
                    Sql += ", ";

                Sql += Environment.NewLine;
                Sql += string.Format("@p{0}", i);
            }
            Sql += " )";
            using (var ds = new SqlDataAdapter(Sql, _Connection))
            {
                for (int i = 0; i < ParamValues.Length; i++)
                {
                    ds.SelectCommand.Parameters.AddWithValue("@p" + i, (object)ParamValues[i] ?? "");
                }
                var dt = new DataTable();
                try
                {
                    var st = DateTime.Now;
                    ds.Fill(dt);
                    var et = DateTime.Now;
                    dtTimeSpan = et - st;
                }
                catch (Exception exp)
                {
                    expRun = exp;
                    return null;
                }
                expRun = null;

                return dt;
            }
        }

        /// <summary>
        /// Reads every row of the view in the dbo schema. Errors and timing are reported through
        /// the out values, as in the other retrieval methods.
        /// </summary>
        public DataTable RetrieveViewRecords(string viewName, out Exception expRun, out TimeSpan dtTimeSpan)
        {
            dtTimeSpan = TimeSpan.Zero;
            var sql = string.Format("SELECT * FROM [dbo].[{0}]", viewName);
            using (var ds = new SqlDataAdapter(sql, _Connection))
            {
                var dt = new DataTable();
                try
                {
                    var st = DateTime.Now;
                    ds.Fill(dt);
                    var et = DateTime.Now;
                    dtTimeSpan = et - st;
                }
                catch (Exception exp)
                {
                    expRun = exp;
                    return null;
                }
                expRun = null;

                return dt;
            }
        }

        /// <summary>
        /// Stored procedures (sysobjects type 'P') of the current database, sorted by name. The
        /// column alias TableName is reused from the table query.
        /// </summary>
        public string[] StoredProcedures
        {
            get
            {
                var list = new List<string>();
                if (IsConnected && !string.IsNullOrEmpty(_Connection.Database))
                {
                    using (var ds = new SqlDataAdapter("SELECT o.name AS TableName FROM sysobjects o WHERE o.type = 'P' ORDER BY o.name", _Connection))
                    {
                        var dt = new DataTable();
                        ds.Fill(dt);
                        foreach (DataRow dr in dt.Rows)
                        {
                            list.Add(dr["TableName"].ToString());
                        }
                    }
                }
                return list.ToArray();
            }
        }
        /// <summary>
        /// Views (sysobjects type 'V') of the current database, sorted by name.
        /// </summary>
        public string[] Views
        {
            get
            {
                var list = new List<string>();
                if (IsConnected && !string.IsNullOrEmpty(_Connection.Database))
                {
                    using (var ds = new SqlDataAdapter("SELECT o.name AS TableName FROM sysobjects o WHERE o.type = 'V' ORDER BY o.name", _Connection))
                    {
                        var dt = new DataTable();
                        ds.Fill(dt);
                        foreach (DataRow dr in dt.Rows)
                        {
                            list.Add(dr["TableName"].ToString());
                        }
                    }
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Both multi-statement ('TF') and inline ('IF') table-valued functions, which
        /// RetrieveTableRecords can read.
        /// </summary>
        public string[] TableFunctions
        {
            get
            {
                var list = new List<string>();
                if (IsConnected && !string.IsNullOrEmpty(_Connection.Database))
                {
                    using (var ds = new SqlDataAdapter("SELECT o.name AS TableName FROM sysobjects o WHERE o.type IN ('TF', 'IF') ORDER BY o.name", _Connection))
                    {
                        var dt = new DataTable();
                        ds.Fill(dt);
                        foreach (DataRow dr in dt.Rows)
                        {
                            list.Add(dr["TableName"].ToString());
                        }
                    }
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Scalar functions (type 'FN'), which RetrieveScalarRecords can call.
        /// </summary>
        public string[] ScalarFunctions
        {
            get
            {
                var list = new List<string>();
                if (IsConnected && !string.IsNullOrEmpty(_Connection.Database))
                {
                    using (var ds = new SqlDataAdapter("SELECT o.name AS TableName FROM sysobjects o WHERE o.type = 'FN' ORDER BY o.name", _Connection))
                    {
                        var dt = new DataTable();
                        ds.Fill(dt);
                        foreach (DataRow dr in dt.Rows)
                        {
                            list.Add(dr["TableName"].ToString());
                        }
                    }
                }
                return list.ToArray();
            }
        }


        /// <summary>
        /// نام و نوع پارامترهای خروجی یک روش دخیره
        /// </summary>
        public SFieldInfo[] GetSPParameters(string ProcedureName)
        {
            // Reads syscolumns for the named object, which for a stored procedure holds one row
            // per parameter, in declared order. FieldSize is in bytes, and the key flags are
            // always false.
            var list = new List<SFieldInfo>();
            if (IsConnected && !string.IsNullOrEmpty(ProcedureName) && IsConnected && !string.IsNullOrEmpty(_Connection.Database))
            {
                using (var ds = new SqlDataAdapter("SELECT c.name as ParameterName, c.length as ParamLength, t.name as DataType FROM syscolumns c INNER JOIN sysobjects o on o.id= c.id LEFT JOIN systypes t on t.xusertype=c.xtype where o.name = @ProcedureName ORDER BY c.colorder", _Connection))
                {
                    ds.SelectCommand.Parameters.AddWithValue("@ProcedureName", ProcedureName);
                    var dt = new DataTable();
                    ds.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        var FieldName = dr["ParameterName"].ToString();

                        list.Add(new SFieldInfo()
                        {
                            Name = FieldName,
                            FieldSize = dr["ParamLength"].ToString(),
                            DataType = dr["DataType"].ToString(),
                            IsPrimary = false,
                            IsForeignKey = false,
                            RelatedTables = "",
                        });
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// نام و نوع پارامترهای خروجی یک تابع
        /// </summary>
        public SFieldInfo[] GetFunctionsParameters(string functionName)
        {
            var list = new List<SFieldInfo>();
            if (IsConnected && !string.IsNullOrEmpty(functionName) && IsConnected && !string.IsNullOrEmpty(_Connection.Database))
            {
                // Lists the parameters of table-valued functions with that name from
                // sys.parameters. ParamLength comes from max_length in bytes. The Schema column is
                // read but not copied into the result.
                using (var ds = new SqlDataAdapter("SELECT SCHEMA_NAME(SCHEMA_ID) AS [Schema],P.name AS [ParameterName],TYPE_NAME(P.user_type_id) AS [DataType],P.max_length AS [ParamLength]" +
                                     "FROM sys.objects AS SO " +
                                     "INNER JOIN sys.parameters AS P " +
                                     " ON SO.OBJECT_ID = P.OBJECT_ID " +
                                     "WHERE SO.OBJECT_ID IN ( SELECT OBJECT_ID FROM sys.objects WHERE TYPE IN ('TF', 'IF') ) and SO.name = @functionName ORDER BY [Schema], SO.name",
                    _Connection))
                {
                    ds.SelectCommand.Parameters.AddWithValue("@functionName", functionName);
                    var dt = new DataTable();
                    ds.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        var FieldName = dr["ParameterName"].ToString();

                        list.Add(new SFieldInfo()
                        {
                            Name = FieldName,
                            FieldSize = dr["ParamLength"].ToString(),
                            DataType = dr["DataType"].ToString(),
                            IsPrimary = false,
                            IsForeignKey = false,
                            RelatedTables = "",
                        });
                    }
                }
            }

            return list.ToArray();
        }


        /// <summary>
        /// نام و نوع پارامترهای خروجی یک تابع
        /// </summary>
        public SFieldInfo[] GetSFunctionsParameters(string functionName)
        {
            var list = new List<SFieldInfo>();
            if (IsConnected && !string.IsNullOrEmpty(functionName) && IsConnected && !string.IsNullOrEmpty(_Connection.Database))
            {
                // The same lookup for scalar ('FN') functions. For these, sys.parameters also
                // holds a row for the return value, with an empty name.
                using (var ds = new SqlDataAdapter("SELECT SCHEMA_NAME(SCHEMA_ID) AS [Schema],P.name AS [ParameterName],TYPE_NAME(P.user_type_id) AS [DataType],P.max_length AS [ParamLength]" +
                                     "FROM sys.objects AS SO " +
                                     "INNER JOIN sys.parameters AS P " +
                                     " ON SO.OBJECT_ID = P.OBJECT_ID " +
                                     "WHERE SO.OBJECT_ID IN ( SELECT OBJECT_ID FROM sys.objects WHERE TYPE ='FN' ) and SO.name = @functionName ORDER BY [Schema], SO.name",
                    _Connection))
                {
                    ds.SelectCommand.Parameters.AddWithValue("@functionName", functionName);
                    var dt = new DataTable();
                    ds.Fill(dt);
                    // Zero only while the first returned row is handled, so that row is left out
                    // of the result and every later row is added.
                    var skip = 0;
                    foreach (DataRow dr in dt.Rows)
                    {
                        if (skip != 0)
                        {
                            var FieldName = dr["ParameterName"].ToString();

                            list.Add(new SFieldInfo()
                            {
                                Name = FieldName,
                                FieldSize = dr["ParamLength"].ToString(),
                                DataType = dr["DataType"].ToString(),
                                IsPrimary = false,
                                IsForeignKey = false,
                                RelatedTables = "",
                            });
                        }
                        skip = 1;

                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Sends the whole script as one command and loads only its first result set. A script with
        /// no SELECT gives a table with no columns. A null connection or a failing statement
        /// returns null with the exception in expRun.
        /// </summary>
        public DataTable RunScript(string script, out Exception expRun, out TimeSpan dtTimeSpan)
        {
            dtTimeSpan = TimeSpan.Zero;
            using (var ds = new SqlDataAdapter(script, _Connection))
            {
                var dt = new DataTable();
                try
                {
                    var st = DateTime.Now;
                    ds.Fill(dt);
                    var et = DateTime.Now;
                    dtTimeSpan = et - st;
                }
                catch (Exception exp)
                {
                    expRun = exp;
                    return null;
                }
                expRun = null;

                return dt;
            }
        }

        /// <summary>
        /// نوشتن و اجرای فرمان مخصوص بانک اطلاعاتی
        /// </summary>
        public int RunScriptCommand(string strQuery, out Exception expRun)
        {
            // Returns the row count from ExecuteNonQuery, which is -1 for statements that report
            // no count. A failure returns 0 with the exception in expRun. Not being connected, or
            // having no database selected, returns 0 with expRun null. Unlike RunCommand, it
            // leaves the error state untouched.
            if (IsConnected && !string.IsNullOrEmpty(_Connection.Database))
            {
                try
                {
                    expRun = null;
                    using (var Cmd = new SqlCommand(strQuery, _Connection))
                    {
                        return Cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception exp)
                {
                    expRun = exp;
                    return 0;
                }
            }
            expRun = null;
            return 0;
        }
        /// <summary>
        /// متن یک روال ذخیره شده
        /// </summary>
        public string GetSPText(string ProcedureName)
        {
            // sp_helptext returns the definition as rows of a Text column, which are joined in
            // order. It returns "" when not connected, when the name is empty, or when no database
            // is selected.
            string result = "";
            if (IsConnected && !string.IsNullOrEmpty(ProcedureName) && IsConnected && !string.IsNullOrEmpty(_Connection.Database))
            {
                // Runs without EXEC because the procedure call is the first statement in the
                // batch.
                using (var ds = new SqlDataAdapter("sp_helptext @objname = @ProcedureName;", _Connection))
                {
                    ds.SelectCommand.Parameters.AddWithValue("@ProcedureName", ProcedureName);
                    var dt = new DataTable();
                    ds.Fill(dt);
                    foreach (DataRow dr in dt.Rows)
                    {
                        result += dr["Text"].ToString();
                    }
                }
            }
            // Two passes each halve runs of tabs, and every remaining tab then becomes a newline.
            // Four tabs become two and then one, so one newline. Five tabs become three and then
            // two, so two newlines.
            result = result.Replace("\t\t", "\t").Replace("\t\t", "\t");
            result = result.Replace("\t", Environment.NewLine);
            return result;
        }
    }
}
