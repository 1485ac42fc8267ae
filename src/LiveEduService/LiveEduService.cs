/*
 * A Windows service that, on three timers, copies new student records from an external SQL
 * database into an internal Students table, fills in generated email aliases and passwords,
 * creates mailboxes for rows not yet created, and periodically emails an HTML table of error rows.
 * Mailboxes are created either through a PowerShellWrapper runspace or through a ManageDomain2
 * client logged in with a posted ticket. The constructor loads appSettings and builds the timers
 * only if loading succeeded, and OnStart refuses to start when they were not built. The sync tick
 * inserts rows without an Email, the alias pass assigns one, and the mailbox tick then picks up
 * rows that have an Email and IsCreated false. CreateLiveMailboxes sets the shared fields
 * externalCNN, pWrapper and livedomain before CreateMailBox and ExecuteQuery use them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ServiceProcess;
using System.Collections;
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.Data.SqlClient;
using System.Net;
using System.Net.Mail;
using System.IO;
using System.Configuration;
using ExchangePowerShellWrapper;


namespace LiveEduService
{
    class LiveEduService : ServiceBase
    {
        #region Service vars

        /// <summary>
        /// Each timer is created in the constructor only when LoadSettings succeeded, and is
        /// started in OnStart; this one drives the sync-and-alias pass, _livetimer the mailbox
        /// pass, _mailtimer the error report.
        /// </summary>
        private System.Timers.Timer _timer = null;
        private System.Timers.Timer _mailtimer = null;
        private System.Timers.Timer _livetimer = null;

        /// <summary>
        /// Interval defaults in milliseconds; LoadSettings replaces them with the configured values
        /// before the timers are built.
        /// </summary>
        private double updateFreq = 60000;
        private double liveUpdateFreq = 60000;

        /// <summary>
        /// ruarray and usarray are parallel arrays split from the two symbol strings below; htable
        /// maps each Cyrillic letter at index i to the Latin text at the same index.
        /// </summary>
        private string[] usarray;
        private string[] ruarray;
        private Hashtable htable;
        /// <summary>
        /// Counts how many Students rows use each lower-cased email; rebuilt from scratch on every
        /// alias pass.
        /// </summary>
        private Hashtable emailTable;

        private bool usePowerShell = false;

        private string loginAdm;
        private string passwordAdm;

        /// <summary>
        /// Query templates from config; CreateMailBox fills the %IDTEMPLATE% and %ERRORTEMPLATE%
        /// placeholders by plain text replacement.
        /// </summary>
        private string externalsqlCS;
        private string internalsqlCS;
        private string selectQuery;
        private string updateQuery;
        private string errorQuery;
        private string alreadyQuery;
        private string deleteQuery;

        private bool ismailenabled = false;
        private string mailsrv;
        private string mailto;

        private string geterrorsquery;

        private double mailfreq = 86400000; //ms in day

        /// <summary>
        /// Holds the last result of selectQuery read from the external database by
        /// SyncUsersToInternalDB.
        /// </summary>
        private DataTable dt;
        private ManageDomain2 livedomain;
        private PowerShellWrapper pWrapper;
        
        private bool generateAlias = false;
        private string domain = "";
        private bool generatePassword = false;
        private string passwordSymbols = null;
        private int passwordLength = 8;

        private bool isOldEmailEnabled = false;
        private string oldEmailFrom;
        private string oldEmailSubj;
        private string oldEmailBody;

        /// <summary>
        /// Set by LoadSettings on failure; OnStart throws it so the service does not start with a
        /// bad config. isConfigError is true on failure, matching LoadSettings' return value.
        /// </summary>
        private string errorMessage = null;
        private bool isConfigError = false;

        /// <summary>
        /// Both lists hold 66 comma-separated entries in the same order, so entry i of one pairs
        /// with entry i of the other; the hard and soft signs map to empty strings and vanish.
        /// Example: "Иван" becomes "Ivan".
        /// </summary>
        private string russiansymbols = "а,б,в,г,д,е,ё,ж,з,и,й,к,л,м,н,о,п,р,с,т,у,ф,х,ц,ч,ш,щ,ъ,ы,ь,э,ю,я,А,Б,В,Г,Д,Е,Ё,Ж,З,И,Й,К,Л,М,Н,О,П,Р,С,Т,У,Ф,Х,Ц,Ч,Ш,Щ,Ъ,Ы,Ь,Э,Ю,Я";
        private string ussymbols = "a,b,v,g,d,e,yo,zh,z,i,y,k,l,m,n,o,p,r,s,t,u,f,h,c,ch,sh,sch,,y,,e,yu,ya,A,B,V,G,D,E,Yo,Zh,Z,I,Y,K,L,M,N,O,P,R,S,T,U,F,H,C,Ch,Sh,Sch,,Y,,E,Yu,Ya";

        /// <summary>
        /// Opened at the start of each mailbox pass and closed at its end; ExecuteQuery runs on it,
        /// so status queries work only inside CreateLiveMailboxes.
        /// </summary>
        private SqlConnection externalCNN;
        /// <summary>
        /// Separate locks, so the sync pass and the mailbox pass can run at the same time; each
        /// lock only stops its own timer's ticks from overlapping.
        /// </summary>
        private readonly object syncLock = new object();
        private readonly object liveLock = new object();

        #endregion
        #region Constructor and timer event handlers

        public LiveEduService()
        {
            InitializeComponent();

            // LoadSettings returns true when it failed.
            isConfigError = LoadSettings();
            LogEvent("Sett loaded", EventLogEntryType.Information);
            LogEvent(isConfigError.ToString(), EventLogEntryType.Information);

            // With a bad config no timers exist; OnStart detects this through the null _timer.
            if (!isConfigError)
            {
                LogEvent(updateFreq.ToString(), EventLogEntryType.Information);
                // System.Timers.Timer repeats by default (AutoReset), and each Elapsed runs on a
                // thread-pool thread.
                _timer = new System.Timers.Timer(updateFreq);
                _timer.Elapsed += new System.Timers.ElapsedEventHandler(_timer_Elapsed);

                LogEvent(mailfreq.ToString(), EventLogEntryType.Information);
                _mailtimer = new System.Timers.Timer(mailfreq);
                _mailtimer.Elapsed += new System.Timers.ElapsedEventHandler(_mail_Elapsed);

                LogEvent(liveUpdateFreq.ToString(), EventLogEntryType.Information);
                _livetimer = new System.Timers.Timer(liveUpdateFreq);
                _livetimer.Elapsed += new System.Timers.ElapsedEventHandler(_livetimer_Elapsed);
            }
        }

        private void _livetimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // TryEnter returns at once when the previous mailbox pass is still running, so the
            // tick is dropped rather than queued.
            if (!Monitor.TryEnter(liveLock)) return;
            try
            {
                CreateLiveMailboxes();
            }
            finally
            {
                Monitor.Exit(liveLock);
            }
        }

        /// <summary>
        /// Opens the external connection and one backend, creates mailboxes for up to 100 pending
        /// Students rows, writes each outcome into IsCreated and saves. Any exception ends the pass
        /// with a log entry, and the finally block releases the runspace and connection.
        /// </summary>
        private void CreateLiveMailboxes()
        {
            try
            {
                externalCNN = new System.Data.SqlClient.SqlConnection(externalsqlCS);
                // Must be open before any CreateMailBox call, because the success and error status
                // queries run on this connection.
                externalCNN.Open();
                if (usePowerShell)
                {
                    pWrapper = new PowerShellWrapper();
                    string ret = pWrapper.InitializeRunspace();
                    // InitializeRunspace reports success as an empty string; any other text aborts
                    // the whole pass before any row is touched.
                    if (ret != String.Empty) throw new Exception(ret);
                }
                else
                {
                    livedomain = new ManageDomain2();
                    livedomain.Url = ConfigurationManager.AppSettings["manageDomainUrl"];
                    livedomain.ManageDomain2AuthorizationValue = new ManageDomain2Authorization();
                    String loginurl;
                    String authrequest;

                    // Login flow: fetch the login URL, fill the %NAME% and %PASSWORD% placeholders
                    // of the template, POST it, and attach the response body as the ticket used by
                    // later CreateMember calls.
                    loginurl = livedomain.GetLoginUrl(loginAdm);
                    authrequest = livedomain.GetLoginDataTemplate();
                    authrequest = authrequest.Replace("%NAME%", loginAdm);
                    authrequest = authrequest.Replace("%PASSWORD%", passwordAdm);
                    string authticket;
                    authticket = PostWebData(loginurl, authrequest);
                    livedomain.ManageDomain2AuthorizationValue.authorizationType = ManageDomain2AuthorizationType.PassportTicket;
                    livedomain.ManageDomain2AuthorizationValue.authorizationData = authticket;
                }
                // TOP 100 caps one pass. Rows whose creation fails keep IsCreated false and are
                // selected again on the next tick.
                String query = @"Select TOP 100 StudentGUID, FirstName, LastName, Email, Password, UnicID,OldEmail,IsCreated from Students where IsCreated='false' and Email IS NOT NULL";
                SqlDataAdapter da = new SqlDataAdapter(query, internalsqlCS);
                // SqlCommandBuilder derives the UPDATE from this SELECT; GetUpdateCommand throws
                // unless the selected columns include a primary or unique key.
                SqlCommandBuilder Cb = new SqlCommandBuilder(da);
                da.UpdateCommand = Cb.GetUpdateCommand();
                // This local table shadows the dt field.
                DataTable dt = new DataTable();
                da.Fill(dt);

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    dt.Rows[i]["IsCreated"] = CreateMailBox(dt.Rows[i]["FirstName"].ToString(), dt.Rows[i]["LastName"].ToString(), dt.Rows[i]["Email"].ToString(), dt.Rows[i]["UnicID"].ToString(), dt.Rows[i]["Password"].ToString(), usePowerShell);
                    // The old address is notified only after its mailbox was created and only when
                    // OldEmail is non-empty.
                    if (isOldEmailEnabled && Convert.ToBoolean(dt.Rows[i]["IsCreated"]))
                        if(dt.Rows[i]["OldEmail"].ToString() != "")
                    {
                        SendOldEmailNotification(dt.Rows[i]["OldEmail"].ToString());
                    }

                }
                // Update writes back the rows whose IsCreated was set in the loop and returns how
                // many it wrote.
                int res = da.Update(dt);
                LogEvent(String.Format("Successfully created {0} mailboxes", res), EventLogEntryType.Information);

            }
            catch (Exception ex)
            {
                LogEvent(ex.Message, EventLogEntryType.Error);
            }
            finally
            {
                // Runs on success and failure alike, so the runspace and connection never stay
                // open between ticks.
                if (usePowerShell && pWrapper != null) pWrapper.CloseRunspace();
                if (externalCNN != null) externalCNN.Close();
            }
        }

        /// <summary>
        /// Sends the configured HTML message from oldEmailFrom to the student's old address through
        /// mailsrv using the service account's network credentials. A send failure is logged and
        /// swallowed, so the caller's loop goes on.
        /// </summary>
        private void SendOldEmailNotification(String oldmail)
        {
            try
            {
                MailMessage Message = new MailMessage(oldEmailFrom, oldmail);
                Message.Subject = oldEmailSubj;
                Message.IsBodyHtml = true;
                Message.Body = oldEmailBody;
                SmtpClient Smtp = new SmtpClient(mailsrv);
                Smtp.Credentials = CredentialCache.DefaultNetworkCredentials;
                Smtp.Send(Message);
            }
            catch (Exception ex)
            {
                LogEvent(ex.Message, EventLogEntryType.Error);
            }
        }

        
        

        /// <summary>
        /// Загрузка новых пользователей из внешней таблицы и синхронизация по ID
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!Monitor.TryEnter(syncLock)) return;
            try
            {
                // Sync runs first so rows inserted this tick get an alias and password in the same
                // tick. An exception from the sync skips the alias pass until the next tick.
                SyncUsersToInternalDB();
                GenerateUserAliasesPasswords();
            }
            catch (Exception ex)
            {
                LogEvent(ex.Message, EventLogEntryType.Error);
            }
            finally
            {
                Monitor.Exit(syncLock);
            }
        }

        /// <summary>
        /// Loads every Students row, lower-cases every Email, fills empty ones with alias pattern
        /// 1, and moves duplicates among uncreated rows to the next free pattern. Missing passwords
        /// are filled when enabled, and everything is saved with a single Update. Example: two
        /// uncreated rows for Ivan Petrov both get ivan.petrov@domain with count 2; the first then
        /// tries pattern 2, finds petrov.ivan@domain unused, takes it, and leaves the second with
        /// count 1.
        /// </summary>
        private void GenerateUserAliasesPasswords()
        {
            try
            {
                emailTable = new Hashtable();
                String query = @"Select StudentGUID, FirstName, LastName, Email, Password, IsCreated from Students";
                SqlDataAdapter da = new SqlDataAdapter(query, internalsqlCS);
                DataTable dt = new DataTable();
                da.Fill(dt);
                SqlCommandBuilder Cb = new SqlCommandBuilder(da);
                da.UpdateCommand = Cb.GetUpdateCommand();
                if (generateAlias)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        String e = dt.Rows[i]["Email"].ToString().ToLower();
                        // Empty emails get pattern 1, name.lastname@domain.
                        if (e == "") e = NewAlias(dt.Rows[i]["FirstName"].ToString(), dt.Rows[i]["LastName"].ToString(), 1);
                        dt.Rows[i]["Email"] = e;
                        // The Hashtable indexer yields null for a missing key and
                        // Convert.ToInt32(null) is 0, so the first sighting stores 1.
                        emailTable[e] = Convert.ToInt32(emailTable[e]) + 1;
                    }
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        String e = dt.Rows[i]["Email"].ToString().ToLower();
                        // Rows whose mailbox already exists keep their address; only the uncreated
                        // duplicates are renamed.
                        if (Convert.ToInt32(emailTable[e]) > 1 && !Convert.ToBoolean(dt.Rows[i]["IsCreated"]))
                        {
                            int num = Convert.ToInt32(emailTable[e]);

                            // Starts at the current duplicate count, not at 1, and steps upward
                            // until NewAlias produces an address with no entry in emailTable.
                            while (Convert.ToInt32(emailTable[NewAlias(dt.Rows[i]["FirstName"].ToString(), dt.Rows[i]["LastName"].ToString(), num)]) != 0)
                            {
                                num++;
                            }
                            dt.Rows[i]["Email"] = NewAlias(dt.Rows[i]["FirstName"].ToString(), dt.Rows[i]["LastName"].ToString(), num);
                            // Moves one use from the old address to the new one, so later
                            // duplicates of the same address see the lowered count.
                            emailTable[e] = Convert.ToInt32(emailTable[e]) - 1;
                            emailTable[dt.Rows[i]["Email"].ToString()] = 1;
                        }
                    }
                }
                if (generatePassword)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        // A NULL column comes back as DBNull, whose ToString is empty, so the
                        // second test catches NULL passwords.
                        if (dt.Rows[i]["Password"] == null || dt.Rows[i]["Password"].ToString() == "")
                        {
                            dt.Rows[i]["Password"] = GenerateRandomPassword(passwordLength);
                        }
                    }
                }
                da.Update(dt);
            }
            catch (Exception ex)
            {
                LogEvent(ex.Message, EventLogEntryType.Error);
            }

        }

        /// <summary>
        /// Takes the first length characters of a GUID with its dashes removed. The result has only
        /// 0-9 and a-f, and length must lie between 0 and 32, or Substring throws.
        /// </summary>
        public string GenerateRandomPassword(int length)
        {
            string pass = System.Guid.NewGuid().ToString();
            pass = pass.Replace("-", String.Empty);
            return pass.Substring(0, length);
        }

        /// <summary>
        /// Deletes every character that is not an ASCII Latin letter, including digits, dots,
        /// hyphens and spaces. Example: "O'Neil-2" becomes "ONeil".
        /// </summary>
        private static string RemoveExtendedSymbols(string input)
        {
            string result = input;
            int position = 0;
            while (position < result.Length)
            {
                if ("qwertyuiopasdfghjklzxcvbnmQWERTYUIOPASDFGHJKLZXCVBNM".IndexOf(result[position]) < 0) //Cимвол не латинская буква
                {
                    // The position does not advance after a removal, because the next character
                    // has shifted into this slot.
                    result = result.Remove(position, 1);
                }
                else position++;
            }
            
            return result;
        }

        /// <summary>
        /// Reads selectQuery from the external database into the dt field and inserts each row
        /// whose StudentID is not yet present as a UnicID in the internal table, under a new GUID.
        /// The query must return StudentID, FirstName, LastName, Password and OldEmail.
        /// </summary>
        private void SyncUsersToInternalDB()
        {

            dt = new DataTable();
            SqlDataAdapter da = new SqlDataAdapter(selectQuery, externalsqlCS);
            da.Fill(dt);

            // One internal connection serves all inserts of this pass and is closed in finally
            // even when an insert throws.
            SqlConnection cnn = new System.Data.SqlClient.SqlConnection(internalsqlCS);
            cnn.Open();
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // CheckUser answers true when its lookup fails, so an error skips the insert
                    // instead of risking a duplicate row.
                    if (!CheckUser(dr["StudentID"].ToString()))
                    {
                        Guid newUserId = Guid.NewGuid();
                        String query = @"INSERT INTO Students (StudentGUID, FirstName, LastName,Password, OldEmail,UnicID) VALUES (@StudentGUID,@FirstName,@LastName,@Password,@OldEmail,@UnicID)";
                        SqlCommand cmd = new SqlCommand(query, cnn);
                        cmd.Parameters.AddWithValue("@StudentGUID", newUserId.ToString());
                        // Convert.ToString turns a DBNull value into an empty string, so NULL
                        // source fields are stored as empty strings.
                        cmd.Parameters.AddWithValue("@FirstName", Convert.ToString(dr["FirstName"]));
                        cmd.Parameters.AddWithValue("@LastName", Convert.ToString(dr["LastName"]));
                        cmd.Parameters.AddWithValue("@Password", Convert.ToString(dr["Password"]));
                        cmd.Parameters.AddWithValue("@OldEmail", Convert.ToString(dr["OldEmail"]));
                        cmd.Parameters.AddWithValue("@UnicID", Convert.ToString(dr["StudentID"]));
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                }
            }
            finally
            {
                cnn.Close();
                cnn.Dispose();
            }
        }

        /// <summary>
        /// True when a Students row with this UnicID exists, and also true on any error.
        /// </summary>
        private bool CheckUser(string userUnicID)
        {
            try
            {
                string query = @"Select Count(*) from Students WHERE UnicID=@UnicID";


                DataTable dt = new DataTable();
                SqlDataAdapter da = new SqlDataAdapter(query, internalsqlCS);
                // A null id is sent as SQL NULL, which matches no row under "=".
                da.SelectCommand.Parameters.AddWithValue("@UnicID", (object)userUnicID ?? DBNull.Value);
                da.Fill(dt);

                if (Convert.ToInt32(dt.Rows[0][0]) > 0) return true;


                return false;
            }
            catch
            {
                return true;
            }
        }


        /// <summary>
        /// Загрузка настроек сервиса
        /// </summary>
        private bool LoadSettings()
        {
            try
            {
                updateFreq = Convert.ToDouble(ConfigurationManager.AppSettings["updateFreq"]);
                liveUpdateFreq = Convert.ToDouble(ConfigurationManager.AppSettings["liveUpdateFreq"]);
                usePowerShell = Convert.ToBoolean( ConfigurationManager.AppSettings["usePowerShell"]);

                loginAdm = ConfigurationManager.AppSettings["liveAdmin"];
                passwordAdm = ConfigurationManager.AppSettings["livePassword"];

                internalsqlCS = ConfigurationManager.AppSettings["internalsqlCS"];
                externalsqlCS = ConfigurationManager.AppSettings["externalsqlCS"];

                selectQuery = ConfigurationManager.AppSettings["selectQuery"];
                updateQuery = ConfigurationManager.AppSettings["successUpdateQuery"];
                errorQuery = ConfigurationManager.AppSettings["errorUpdateQuery"];
                alreadyQuery = ConfigurationManager.AppSettings["alreadyCreatedQuery"];
                deleteQuery = ConfigurationManager.AppSettings["clearLogQuery"];

                ismailenabled = Convert.ToBoolean(ConfigurationManager.AppSettings["enableErrorMailing"]);
                mailsrv = ConfigurationManager.AppSettings["mailserver"];
                mailto = ConfigurationManager.AppSettings["mailto"];
                geterrorsquery = ConfigurationManager.AppSettings["geterrorsquery"];
                mailfreq = Convert.ToDouble(ConfigurationManager.AppSettings["mailfreq"]);

                generateAlias = Convert.ToBoolean(ConfigurationManager.AppSettings["generateAlias"]);
                domain = ConfigurationManager.AppSettings["domain"];

                generatePassword = Convert.ToBoolean(ConfigurationManager.AppSettings["generatePassword"]);
                passwordSymbols= ConfigurationManager.AppSettings["passwordSymbols"];
                // A missing or zero passwordLength falls back to 7.
                passwordLength = Convert.ToInt32(ConfigurationManager.AppSettings["passwordLength"]) != 0 ? Convert.ToInt32(ConfigurationManager.AppSettings["passwordLength"]) : 7;

                isOldEmailEnabled = Convert.ToBoolean(ConfigurationManager.AppSettings["sendoldemails"]);
                oldEmailFrom = ConfigurationManager.AppSettings["oldmailfrom"];
                oldEmailSubj = ConfigurationManager.AppSettings["oldmailSubj"];
                oldEmailBody = ConfigurationManager.AppSettings["oldmailBody"];

                ruarray = russiansymbols.Split(',');
                usarray = ussymbols.Split(',');

                htable = new Hashtable();

                // Pairs letters by index; Add throws on a repeated key, and a shorter usarray
                // throws on indexing, either of which makes the load fail.
                for (int i = 0; i < ruarray.Length; i++)
                {
                    htable.Add(ruarray[i], usarray[i]);
                }

                LogEvent("FirstPart", EventLogEntryType.Information);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                LogEvent(ex.Message + ex.StackTrace, EventLogEntryType.Error);
                return true;
            }
        }

        #endregion
        #region Aliases


        /// <summary>
        /// Формирование логина пользователя
        /// </summary>
        /// <param name="name">Имя</param>
        /// <param name="lastname">Фамилия</param>
        /// <param name="method">Метод (номер)</param>
        /// <returns>Логин</returns>
        private string NewAlias(string name, string lastname, int method)
        {

            string nameres = Translit(name, htable).Replace(" ", "");
            string lastnameres = Translit(lastname, htable).Replace(" ", "");

            string res = "";

            switch ((method - 1) % 5)
            {
                case 0:
                    res = nameres + '.' + lastnameres;
                    break;
                case 1:
                    res = lastnameres + '.' + nameres;
                    break;
                case 2:
                    // Math.Min keeps Substring valid for first names shorter than three letters.
                    res = lastnameres + '.' + nameres.Substring(0, Math.Min(3, nameres.Length));
                    break;
                case 3:
                    res = nameres.Substring(0, Math.Min(3, nameres.Length)) + "." + lastnameres;
                    break;
                case 4:
                    res = nameres + lastnameres;
                    break;
            }

            int p;
            if ((p = (method - 1) / 5) > 0) { res += p.ToString(); }

            res = res + "@" + domain;
            return res.ToLower();
        }
        #endregion
        /// <summary>
        /// Creates one mailbox through the active backend. On success it runs the delete template
        /// and then the success template for this student on the external database. On any failure
        /// it runs the delete template and then the error template with the exception text, and
        /// returns false so the row is retried on a later tick.
        /// </summary>
        private bool CreateMailBox(string name, string lastname, string email, string studentId, string password, bool usePowerShell)
        {
            // Single quotes are doubled because the id is spliced into SQL text as a quoted
            // literal.
            studentId = studentId.Replace("'", "''");
            try
            {
                if (usePowerShell)
                {
                    // The local part is the text before '@'; an email without '@' makes IndexOf
                    // return -1, and Substring throws into the error path.
                    string res = pWrapper.CreateLiveMailbox(email.Substring(0, email.IndexOf("@")), email, 0, password, lastname + " " + name, name, lastname);
                    // An empty string from the wrapper means success.
                    if (res != String.Empty) throw new Exception(res);
                    ExecuteQuery(deleteQuery.Replace("%IDTEMPLATE%", studentId));
                    ExecuteQuery(updateQuery.Replace("%IDTEMPLATE%", studentId));

                    return true;
                }
                else
                {
                    livedomain.CreateMember(email, password, false, name, lastname, "1049");

                    ExecuteQuery(deleteQuery.Replace("%IDTEMPLATE%", studentId));
                    ExecuteQuery(updateQuery.Replace("%IDTEMPLATE%", studentId));
                    return true;
                }

            }
            catch (Exception ex)
            {
                ExecuteQuery(deleteQuery.Replace("%IDTEMPLATE%", studentId));
                // The error text also has its quotes doubled before it is spliced into the error
                // template.
                ExecuteQuery(errorQuery.Replace("%IDTEMPLATE%", studentId).Replace("%ERRORTEMPLATE%", ex.Message.Replace("'", "''")));
                return false;
            }
        }

        /// <summary>
        /// Sends the error report from and to mailto through mailsrv. This handler takes no lock,
        /// so it runs independently of the other two timers, and send failures are only logged.
        /// </summary>
        private void _mail_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                MailMessage Message = new MailMessage(mailto, mailto);
                Message.Subject = "Live Sync errors " + DateTime.Now.ToShortDateString();
                Message.IsBodyHtml = true;
                Message.Body = getErrorsBody();
                SmtpClient Smtp = new SmtpClient(mailsrv);
                Smtp.Credentials = CredentialCache.DefaultNetworkCredentials;
                Smtp.Send(Message);
            }
            catch (Exception ex)
            {
                LogEvent(ex.Message, EventLogEntryType.Error);
            }
        }

     



        #region Utilities

        /// <summary>
        /// Транслитерация имени
        /// </summary>
        /// <param name="input">Ввод</param>
        private static string Translit(string input, Hashtable htable)
        {
            string temp = "";

            for (int i = 0; i < input.Length; i++)
            {

                if (htable[input.Substring(i, 1)] != null) temp += htable[input.Substring(i, 1)].ToString(); else temp += input.Substring(i, 1);

            }
            return RemoveExtendedSymbols(temp);
        }

        /// <summary>
        /// Получение ошибок для отправки на почту
        /// </summary>
        private string getErrorsBody()
        {
            try
            {
                DataTable dt = new DataTable();

                SqlDataAdapter da = new SqlDataAdapter(geterrorsquery, externalsqlCS);
                da.Fill(dt);

                string temp = "<table>";
                int cols = dt.Columns.Count;

                foreach (DataRow dr in dt.Rows)
                {
                    temp += "<tr>";
                    for (int i = 0; i < cols; i++)
                    {
                        temp += "<td>";
                        temp += dr[i].ToString();
                        temp += "</td>";
                    }
                    temp += "</tr>";
                }
                temp += "</table>";

                return temp;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Runs on externalCNN, so it needs the connection opened by CreateLiveMailboxes. Errors
        /// are logged and not rethrown, so CreateMailBox's result reflects only the mailbox call.
        /// </summary>
        private void ExecuteQuery(string query)
        {
            try
            {
                SqlCommand cmd = new SqlCommand(query, externalCNN);
                cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
            catch (Exception ex)
            {
                LogEvent(ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Отправка web POST
        /// </summary>
        private static string PostWebData(string uri, string body)
        {
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] bytes = encoding.GetBytes(body);
            request = (HttpWebRequest)HttpWebRequest.Create(uri);
            request.Method = "POST";
            // ASCII encoding yields one byte per character, so body.Length equals bytes.Length.
            request.ContentLength = body.Length;
            request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.1.4322)";
            Stream postStream = request.GetRequestStream();
            request.AllowAutoRedirect = true;
            postStream.Write(bytes, 0, bytes.Length);
            response = (HttpWebResponse)request.GetResponse();
            string postData = new StreamReader(response.GetResponseStream()).ReadToEnd();
            postStream.Close();
            return postData;
        }

        /// <summary>
        /// Логирование событий и ошибок
        /// </summary>
        /// <param name="Message">Сообщение</param>
        /// <param name="type">Тип события</param>
        private static void LogEvent(string Message, EventLogEntryType type)
        {
            string sSource = "LiveEduService";
            string sLog = "Application";

            if (!EventLog.SourceExists(sSource))
            {
                EventLog.CreateEventSource(sSource, sLog);
            }

            EventLog log = new EventLog();
            log.Source = sSource;
            log.WriteEntry(Message, type);
        }



        #endregion

        #region Control functions
        protected override void OnStart(string[] args)
        {
            LogEvent("First start", EventLogEntryType.Information);

            LogEvent("Im not mad!!", EventLogEntryType.Information);

            // A null _timer means the settings failed to load; throwing here makes the service
            // fail to start with the stored message.
            if (_timer != null) LogEvent("1 timer not null", EventLogEntryType.Information);
            else throw new Exception(errorMessage);
            _timer.Start();

            LogEvent("Second start", EventLogEntryType.Information);
            _livetimer.Start();
            // The error-report timer runs only when enableErrorMailing is true; OnStop mirrors
            // this check.
            if (ismailenabled) _mailtimer.Start();
            LogEvent("Third start", EventLogEntryType.Information);

            
            

        }

        protected override void OnStop()
        {
            _timer.Stop();
            _livetimer.Stop();
            if (ismailenabled)
                _mailtimer.Stop();
        }

        #endregion
        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "LiveEduService";
        }

        #endregion
    }
}
