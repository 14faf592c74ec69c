/*
 * Runs a Windows setup wizard whose pages are tabs of one TabControl, and each Weiter handler
 * moves on by setting the selected tab. The user first picks an empty, writable data directory. If
 * that directory already holds y42-DB.cfg, the PostgreSQL server named there is probed and
 * superuser credentials are checked. Otherwise only a superuser password is collected, and
 * PostgreSQL is later downloaded and installed unattended. The work page writes the config files
 * and creates roles, the database, its privileges, a schema, a table and two functions. The page
 * handlers share state through the private properties, which are filled in page order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Npgsql;
using RestSharp;
using RestSharp.Extensions;
using y42Tools;

namespace melteVia
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Variablen ..

        #region Datenverzeichnis ..
        /// <summary>
        /// Accepted data directory, set only after every check in TabDatenverzeichnisWeiter passes;
        /// empty until then. The work page writes it to y42-Datenpfad.cfg and uses it as the place
        /// for y42-DB.cfg.
        /// </summary>
        string Datenverzeichnis { get; set; } = "";
        #endregion

        #region Datenbank ..
        /// <summary>
        /// Empty means no existing server is known, so the work page downloads and installs
        /// PostgreSQL. TesteVerbindungZuDBServer sets it when probing succeeds; the work page sets
        /// it to the machine name after installing.
        /// </summary>
        string ServerName { get; set; } = "";
        /// <summary>
        /// Port kept as text and pasted into connection strings; set from the config file or to
        /// "5432" together with ServerName.
        /// </summary>
        string ServerPort { get; set; } = "";
        /// <summary>
        /// Preset to "postgres", which the found-server page shows as its default; the install page
        /// always overwrites it with "postgres".
        /// </summary>
        string SuperUserName { get; set; } = "postgres";
        /// <summary>
        /// Superuser password entered on either database page, then used for the installer
        /// arguments and for both admin connections on the work page.
        /// </summary>
        string SuperUserPwd { get; set; } = "";
        #endregion

        #endregion

        #region Ctor ..
        public MainWindow ()
        {
            InitializeComponent ();

            // Das Semaphore zum Warten wird nun erzeugt..
            Yanis42.HandleSemaphore ();

            // Collapsing a TabItem hides only its header, so the user cannot click between pages
            // and moves only through the buttons that set SelectedItem; a selected collapsed tab
            // still shows its content.
            tab_willkommen.Visibility = Visibility.Collapsed;
            tab_datenverzeichnis.Visibility = Visibility.Collapsed;

            tab_db_gefunden.Visibility = Visibility.Collapsed;
            tab_db_installieren.Visibility = Visibility.Collapsed;

            tab_los.Visibility = Visibility.Collapsed;
            tab_arbeite.Visibility = Visibility.Collapsed;
            tab_fertig.Visibility = Visibility.Collapsed;

            tab_fehler.Visibility = Visibility.Collapsed;

            // Selecting the first page raises TabControlWizard_SelectionChanged, which has no
            // branch for this tab, so nothing runs on activation.
            tabControlWizard.SelectedItem = tab_willkommen;
        }

        #endregion

        #region Willkommen

        void TabWillkommenAktiviert ()
        {
            // Ist auch nicht nötig..
        }
        /// <summary>
        /// Asks for confirmation that this machine is a server; answering No ends the process at
        /// once with exit code 0, Yes moves on to the data directory page.
        /// </summary>
        void TabWillkommenWeiter (object sender, RoutedEventArgs e)
        {
            if ( MessageBox.Show ("Dieser Assistent kann nur auf einem Server und nicht auf einer Arbeitsstation ausgeführt werden.\nBitte bestätigen Sie, dass es sich bei diesem Computer um einen Netzwerkserver handelt.", "Server benötigt", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No )
            {
                MessageBox.Show ("Der Assistent wird nun beendet.\nBitte starten Sie ihn auf Ihrem Server erneut.");

                Environment.Exit (0);
            }

            tabControlWizard.SelectedItem = tab_datenverzeichnis;
        }
        #endregion

        #region Datenverzeichnis

        /// <summary>
        /// Runs deferred from TabControlWizard_SelectionChanged, so the tab is already shown when
        /// focus is set. Refills the box with the last accepted directory, which is empty on the
        /// first visit.
        /// </summary>
        void TabDatenverzeichnisAktiviert ()
        {
            input_DatenVerzeichnis.Text = Datenverzeichnis;

            input_DatenVerzeichnis.Focus ();
        }


        /// <summary>
        /// Opens the Windows Forms folder dialog, starting at whatever is typed in the box; on
        /// Cancel the text stays unchanged.
        /// </summary>
        void Btn_datenverzeichnis_auswaehlen_Click (object sender, RoutedEventArgs e)
        {
            using ( var ofd = new System.Windows.Forms.FolderBrowserDialog () )
            {
                ofd.ShowNewFolderButton = true;
                // An empty or nonexistent path just makes the dialog open at its default location.
                ofd.SelectedPath = input_DatenVerzeichnis.Text.Trim (); // Achtung: zur Not einfach ein leerer string
                ofd.Description = "Bitte wählen Sie einen Ordner für Ihr yanis42-Datenverzeichnis aus.";

                if ( ofd.ShowDialog () == System.Windows.Forms.DialogResult.OK )
                {
                    input_DatenVerzeichnis.Text = ofd.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Checks the typed directory in order: it must be non-blank, it is created if missing, it
        /// must be empty apart from an optional y42-DB.cfg, and it must allow writing and deleting.
        /// Each failure shows a message, refocuses the box and stays on the page. On success the
        /// path is stored, and the presence of y42-DB.cfg decides between probing an existing
        /// server and the install page.
        /// </summary>
        void TabDatenverzeichnisWeiter (object sender, RoutedEventArgs e)
        {
            // 1) Das ausgewählte Verzeichnis prüfen...
            input_DatenVerzeichnis.Text = input_DatenVerzeichnis.Text.Trim ();

            if ( string.IsNullOrWhiteSpace (input_DatenVerzeichnis.Text) )
            {
                MessageBox.Show ("Bitte wählen Sie ein Verzeichnis aus.", "Datenverzeichnis auswählen", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                input_DatenVerzeichnis.Focus ();

                return;
            }

            // A creation failure, for example missing rights or an invalid path, is reported as a
            // rights problem and keeps the user on this page.
            if ( Directory.Exists (input_DatenVerzeichnis.Text) == false )
            {
                // Wir versuchen es zu erstellen..
                try
                {
                    Directory.CreateDirectory (input_DatenVerzeichnis.Text); // Erstellen UND Path angeben
                }
                catch
                {
                    MessageBox.Show (
                        "Beim Versuch, das von Ihnen angegebenen Verzeichnis als yanis42 Datenverzeichnis anzulegen trat ein Fehler auf.\nBitte überprüfen Sie Ihre Benutzerrechte.",
                        "Datenverzeichnis auswählen", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    input_DatenVerzeichnis.Focus ();

                    return;
                }
            } // if Verzeichnis existiert ..

            // Counts recursively, so files inside subfolders also make the directory count as not
            // empty.
            var anzahlO = Directory.GetDirectories (input_DatenVerzeichnis.Text, "*", SearchOption.AllDirectories).Length;
            var anzahlD = Directory.GetFiles (input_DatenVerzeichnis.Text, "*", SearchOption.AllDirectories).Length;

            if ( File.Exists (Path.Combine (input_DatenVerzeichnis.Text, "y42-DB.cfg")) )
            {
                // Example: a directory with only y42-DB.cfg gives 0 folders + 1 file - 1 = 0 and
                // is accepted; with one more file the sum is 1 and it is rejected.
                --anzahlD; // wir erlauben Daten-Ordner mit lediglich der y42-DB.cfg ...
            }

            if ( (anzahlO + anzahlD) > 0 )
            {
                MessageBox.Show (
                    "Beim Versuch, das von Ihnen angegebenen Verzeichnis als yanis42 Datenverzeichnis anzulegen trat ein Fehler auf.\nDas Verzeichnis beinhaltet bereits Daten (Ordner oder Dateien). Deshalb kann es nicht verwendet werden.",
                    "Datenverzeichnis auswählen", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                input_DatenVerzeichnis.Focus ();

                return;
            }

            try
            {
                // Writing and deleting a uniquely named probe file checks both write and delete
                // rights; any exception here counts as missing rights.
                var fileName = Path.Combine (input_DatenVerzeichnis.Text, Guid.NewGuid ().ToString () + ".~tst");
                File.WriteAllText (fileName, "~~~");
                File.Delete (fileName);
            }
            catch
            {
                MessageBox.Show (
                    "Beim Versuch, Daten in dem von Ihnen angegebenen Verzeichnis zu erstellen trat ein Fehler auf.\nBitte überprüfen Sie Ihre Benutzerrechte (Schreibrechte + Löschrechte).",
                    "Datenverzeichnis auswählen", MessageBoxButton.OK, MessageBoxImage.Hand);
                input_DatenVerzeichnis.Focus ();

                return;
            }

            // Alles ist super, also weiter ..
            Datenverzeichnis = input_DatenVerzeichnis.Text.Trim ();

            // G U T
            if ( File.Exists (Path.Combine (Datenverzeichnis, "y42-DB.cfg")) )
            {
                // A failed probe ends the whole process with exit code 0 after
                // TesteVerbindungZuDBServer has shown its own message; on success ServerName and
                // ServerPort are now set.
                if ( TesteVerbindungZuDBServer (Path.Combine (Datenverzeichnis, "y42-DB.cfg")) == false )
                {
                    // Ende der Fahnenstange..
                    Environment.Exit (0);
                }
                else
                {
                    tabControlWizard.SelectedItem = tab_db_gefunden;
                }
            }
            else
            {
                // N U N
                tabControlWizard.SelectedItem = tab_db_installieren;
            }
        }

        /// <summary>
        /// Reads the single line "server[:port]" from the given file, validates it, and probes the
        /// server with a made-up login. Returns true and stores ServerName and ServerPort only when
        /// the server is reachable. Every false return has already shown a message box. Exceptions
        /// from reading the file itself are not caught here.
        /// </summary>
        bool TesteVerbindungZuDBServer (string DBCfgFile)
        {
            // Date einlesen..
            var lines = File.ReadAllLines (DBCfgFile);

            // The file must have exactly one line; an empty file or a second line is rejected.
            if ( lines.Length != 1 ) // wenn nicht genau eine Zeile, dann ist die Datei falsch aufgebaut..
            {
                MessageBox.Show ("Die Datei y42-DB.cfg, besitzt einen falschen Aufbau.\nBitte halten Sie sich an den im Handbuch beschriebenen Aufbau der Datei.", "y42-DB.cfg - Datei fehlerhaft", MessageBoxButton.OK, MessageBoxImage.Hand);

                return false;
            }

            // 1) hole den Server-Namen
            var entries = lines[0].Split (':');

            // Example: "srv01:5433" gives server "srv01" and port "5433"; "srv01" alone keeps the
            // default port 5432. Text after a second colon is ignored.
            var serverName = entries[0];
            serverName = serverName.Trim (); // wenn vorhanden, dann immer trimmen..

            var serverPort = "5432"; // default
            if ( entries.Length > 1 )
            {
                serverPort = entries[1];
            }

            serverPort = serverPort.Trim ();

            // A line such as ":5432" leaves the server name blank and is rejected here.
            if ( string.IsNullOrWhiteSpace (serverName) )
            {
                MessageBox.Show ("Die Datei y42-DB.cfg, beinhaltet keinen Server-Namen.\nBitte halten Sie sich an den im Handbuch beschriebenen Aufbau der Datei.", "y42-DB.cfg - Datei fehlerhaft", MessageBoxButton.OK, MessageBoxImage.Hand);

                return false;
            }

            if ( serverName.ToLower () == "localhost" || serverName == "127.0.0.1" || serverName == "::1" || serverName == "[::1]" )
            {
                MessageBox.Show ("Sie haben 'localhost' als Server-Namen eingegeben..\nBitte halten Sie sich an den im Handbuch beschriebenen Aufbau der Datei.", "y42-DB.cfg - Datei fehlerhaft", MessageBoxButton.OK, MessageBoxImage.Hand);

                return false;
            }

            // 2) Testweiser Verbindungsaufbau. Ob man da (gut?) reinkommt oder nicht, ist uns erst mal egal, der Verdacht, der Server wird nicht gefunden wird hierbei geprüft..
            try
            {
                // The login is meant to fail: a clean open or a PostgresException both prove that
                // a PostgreSQL server answered. An ArgumentException points to a bad name or port
                // in the string, and a socket or any other exception is treated as unreachable.
                using ( var conn = new NpgsqlConnection ("Server=" + serverName + "; Port=" + serverPort + "; User Id=y42_test_user; Password=gibt_es_nicht") )
                {
                    conn.Open ();
                    conn.Close ();

                    // Der Server wurde ganz offensichtlich gefunden..
                    ServerName = serverName;
                    ServerPort = serverPort;

                    return true; // und raus aus der Methode..
                }
            }
            catch ( ArgumentException argEx )
            {
                // Entweder steht der Port außerhalb des erlaubten Bereichs (0 - 65535) oder der Server-Name ist ungültig (soll es nicht geben/gibt es nicht)
                MessageBox.Show ("Die Datei y42-DB.cfg, beinhaltet entweder einen falschen Server-Namen oder einen falschen Server-Port.\nBitte überprüfen Sie Ihre Angaben.", "y42-DB.cfg - Datei fehlerhaft", MessageBoxButton.OK, MessageBoxImage.Hand);

                return false;
            }
            catch ( System.Net.Sockets.SocketException soEx )
            {
                // Fehler // Server nicht gefunden
                MessageBox.Show (
                    "Die Datei y42-DB.cfg, in der Sie Ihren PostgreSQL Server eingetragen haben wurde erfolgreich gefunden.\nLeider war jedoch ein Verbindungsaufbau zu diesem Server nicht möglich.\n\nBitte überprüfen Sie:\n * Ob der PostgreSQL Server gestartet wurde \n * Ob der PostgreSQL Server für remote-Verbindungen konfiguriert wurde (muss manuell geschehen) \n * Ob Ihre Firewall-Einstellungen eine Verbindung zum PostgreSQL-Server zulassen \n * Ob es evtl. einen Schreibfehler innerhalb der y42-DB.cfg gibt.\n\nStarten Sie danach dieses Setup-Programm erneut...",
                    "PostgreSQL-Server nicht gefunden", MessageBoxButton.OK, MessageBoxImage.Hand);

                return false;
            }
            catch ( PostgresException postgEx ) // der Server hat geantwortet (z.B. Anmeldung abgelehnt), also ist er erreichbar
            {
                // A server-side error, such as a rejected login for the made-up user, still proves
                // the server is reachable, so this counts as success exactly like a clean open.
                ServerName = serverName;
                ServerPort = serverPort;

                return true; // und raus aus der Methode..
            }
            catch ( Exception ex )
            {
                // Fehler // Server nicht gefunden
                MessageBox.Show (
                    "Die Datei y42-DB.cfg, in der Sie Ihren PostgreSQL Server eingetragen haben wurde erfolgreich gefunden.\nLeider war jedoch ein Verbindungsaufbau zu diesem Server nicht möglich.\n\nBitte überprüfen Sie:\n * Ob der PostgreSQL Server gestartet wurde \n * Ob der PostgreSQL Server für remote-Verbindungen konfiguriert wurde (muss manuell geschehen) \n * Ob Ihre Firewall-Einstellungen eine Verbindung zum PostgreSQL-Server zulassen \n * Ob es evtl. einen Schreibfehler innerhalb der y42-DB.cfg gibt.\n\nStarten Sie danach dieses Setup-Programm erneut...",
                    "PostgreSQL-Server nicht gefunden", MessageBoxButton.OK, MessageBoxImage.Hand);

                return false;
            }
        }
        #endregion

        #region Datenbank gefunden ..

        /// <summary>
        /// Shows the stored superuser name and password and focuses the password box, since the
        /// name usually stays at its default.
        /// </summary>
        void TabDBGefundenAktiviert ()
        {
            input_SuperUserName.Text = SuperUserName;
            input_SuperUserPwd.Password = SuperUserPwd;

            input_SuperUserPwd.Focus ();
        }

        /// <summary>
        /// Checks the superuser credentials against ServerName and ServerPort. It first tries a
        /// plain connection, then asks pg_user whether the current user has usesuper. Only when
        /// both succeed are the name (trimmed) and password (untrimmed) stored and the "Los" page
        /// shown; otherwise a message is shown and the user stays here.
        /// </summary>
        void TabDBGefundenWeiter (object sender, RoutedEventArgs e)
        {
            input_SuperUserName.Text = input_SuperUserName.Text.Trim ();

            if ( string.IsNullOrWhiteSpace (input_SuperUserName.Text) )
            {
                MessageBox.Show ("Bitte geben Sie Namen des SuperUsers ein. Dies ist in der Regel (falls nicht nachräglich geändert) 'postgres'.", "SuperUser eingeben", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                input_SuperUserName.Focus ();

                return;
            }

            if ( string.IsNullOrWhiteSpace (input_SuperUserPwd.Password) )
            {
                MessageBox.Show ("Bitte geben Sie das Passwort des SuperUsers ein. Dies ist in der Regel das Passwort, das bei der Installation der Datenbank eingegeben wurde.", "Passwort eingeben", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                input_SuperUserPwd.Focus ();

                return;
            }

            // When the configured name equals this machine's name (case-insensitive), the
            // connection goes to "localhost"; the stored ServerName itself is not changed here.
            var tempServerAddr = ServerName;
            if ( tempServerAddr.ToLower () == Environment.MachineName.ToLower () )
            {
                tempServerAddr = "localhost";
            }

            // The connection string builder sets user and password as separate properties, so
            // special characters in them need no manual escaping.
            var conStr = new NpgsqlConnectionStringBuilder ("Host=" + tempServerAddr + ";Port=" + ServerPort) { Username = input_SuperUserName.Text, Password = input_SuperUserPwd.Password }.ConnectionString;

            try
            {
                using ( var conn = new NpgsqlConnection (conStr) )
                {
                    conn.Open ();
                    conn.Close ();
                }
            }
            catch ( Exception ex )
            {
                MessageBox.Show ("Mit den von Ihnen eingegebenen Werten kann leider keine Verbindung zum PostgreSQL-Server aufgebaut werden.\n\nHandelt es sich bei dem von Ihnen eingegebenen Admin wirklich um den PostgreSQL SuperUser?", "Fehler beim Verbindungsaufbau", MessageBoxButton.OK, MessageBoxImage.Hand);

                return;
            }

            // Prüfen, ob es wirklich der SuperUser ist bzw. wenn nicht, ihn darauf hinweisen..
            using ( var conn = new NpgsqlConnection (conStr) )
            {
                // This second connection uses the same string that just opened successfully, and
                // it is not wrapped in a try block.
                conn.Open ();

                using ( var cmd = new NpgsqlCommand ("select usesuper from pg_user where usename = CURRENT_USER", conn) )
                {
                    var isSuperUser = false;

                    try
                    {
                        // No matching row makes ExecuteScalar return null, and
                        // Convert.ToBoolean(null) is false; a DBNull value throws, and the catch
                        // also leaves the flag false.
                        isSuperUser = Convert.ToBoolean (cmd.ExecuteScalar ());
                    }
                    catch ( Exception ex )
                    {
                        // nix weiter
                    }

                    if ( isSuperUser == false )
                    {
                        MessageBox.Show ("Bei dem von Ihnen eingegebenen Datenbank-Benutzer handelt es sich NICHT um den PostgreSQL SuperUser", "PostgreSQL SuperUser eingeben", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                        input_SuperUserName.Focus ();

                        return;
                    }
                }
            }

            SuperUserName = input_SuperUserName.Text.Trim ();
            SuperUserPwd = input_SuperUserPwd.Password;

            // Alles ist super ...
            tabControlWizard.SelectedItem = tab_los;
        }

        #endregion

        #region Datenbank installieren

        /// <summary>
        /// The install page always proposes "postgres" and shows any password already entered
        /// earlier.
        /// </summary>
        void TabDBInstallierenAktiviert ()
        {
            input_SuperUserNameNeu.Text = "postgres";
            input_SuperUserPwdNeu.Password = SuperUserPwd;
            input_SuperUserPwdNeu.Focus ();
        }

        /// <summary>
        /// Only requires a non-blank password, because the new server gets its superuser from the
        /// installer arguments on the work page.
        /// </summary>
        void TabDBInstallierenWeiter (object sender, RoutedEventArgs e)
        {
            if ( string.IsNullOrWhiteSpace (input_SuperUserPwdNeu.Password) )
            {
                MessageBox.Show ("Bitte geben Sie das Passwort des SuperUsers ein.", "Passwort eingeben", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                input_SuperUserPwdNeu.Focus ();

                return;
            }

            SuperUserName = "postgres";
            // The password is stored trimmed, so leading or trailing spaces never reach the
            // installer.
            SuperUserPwd = input_SuperUserPwdNeu.Password.Trim ();

            // Alles ist super ...
            tabControlWizard.SelectedItem = tab_los;
        }
        #endregion


        #region Los
        void TabLosAktiviert ()
        {
        }

        /// <summary>
        /// No checks are needed here; selecting the work page triggers TabArbeiteAktiviert through
        /// TabControlWizard_SelectionChanged.
        /// </summary>
        void TabLosWeiter (object sender, RoutedEventArgs e)
        {
            // da muss man nun nichts prüfen.. - die GO - Seite
            // Es geht nun endlich ans arbeiten, denn wir haben ja alle Infos..
            tabControlWizard.SelectedItem = tab_arbeite;
        }
        #endregion

        #region Arbeite...

        /// <summary>
        /// Performs the whole installation synchronously on the UI thread, calling DoEvents around
        /// every progress update so the bars can repaint between blocking steps. Every early return
        /// sets fehler, and the finally block then selects the error page, whose text was set in
        /// txt_fehler. The normal end selects the finished page. The steps must keep this order:
        /// install the server if needed, write the config files, create roles and the database over
        /// a server connection, then set privileges and objects inside the new database.
        /// </summary>
        void TabArbeiteAktiviert ()
        {
            // hier ist es mal was viel Arbeit..

            var fehler = false;

            try
            {
                // 1) Datenbank installieren
                DoEvents ();
                progress_instDB.Value = 33.0;
                DoEvents ();

                // Wenn der Server lokal installiert wird, dann noch die DB installieren
                if ( string.IsNullOrWhiteSpace (ServerName) ) // Wenn Server-Name leer ist, dann ist er noch nicht bekannt
                {
                    // 1) Installationsprogramm holen..
                    var psqlTemp = Path.GetTempPath () + Guid.NewGuid ().ToString () + ".exe";

                    // Reached only when ServerName is still empty, meaning the install page was
                    // used; the installer is downloaded from a fixed address to a unique .exe name
                    // in the temp folder.
                    var client = new RestClient ("https://sbp.enterprisedb.com");
                    var request = new RestRequest ("getfile.jsp?fileid=12079", Method.GET);

                    client.DownloadData (request).SaveAs (psqlTemp);

                    DoEvents ();
                    progress_instDB.Value = 66.0;
                    DoEvents ();

                    // A missing file or one under 20000 bytes is treated as a failed download
                    // rather than as an installer.
                    if ( File.Exists (psqlTemp) == false || new FileInfo (psqlTemp).Length < 20000L )
                    {
                        txt_fehler.Text = "Leider gab es einen Fehler beim Versuch, das PostgreSQLSetup-Programm vom Server zu holen.\n\nBitte versuchen Sie es zu einem späteren Zeitpunkt erneut.";

                        fehler = true;

                        return; // Exception wirft hier keinen/oder den falschen Text aus...
                    }

                    // 2) Installation...
                    try
                    {
                        // Starts the installer unattended with the superuser name and password
                        // quoted by QuoteArgument, and blocks until it exits.
                        var proc = Process.Start (psqlTemp, "--unattendedmodeui minimal --mode unattended --superaccount " + QuoteArgument (SuperUserName) + " --superpassword " + QuoteArgument (SuperUserPwd));
                        proc.WaitForExit ();
                    }
                    catch
                    {
                        txt_fehler.Text = "Leider gab es einen Fehler beim Versuch, das PostgreSQL Setup-Programm auszuführen.\n\nBitte versuchen Sie es zu einem späteren Zeitpunkt erneut.";

                        fehler = true;

                        return; // Exception wirft hier keinen/oder den falschen Text aus...
                    }

                    // The temporary installer is deleted only on this success path; the early
                    // returns above leave it in the temp folder.
                    File.Delete (psqlTemp);

                    DoEvents ();
                    progress_instDB.Value = 100.0;
                    DoEvents ();
                } // Server ist nicht bekannt (ist neuer Server)

                DoEvents ();
                progress_daten.Value = 50.0;
                DoEvents ();

                // Nun die y42-DB.cfg ggf. erstellen wegen des neu angelegten:
                if ( string.IsNullOrWhiteSpace (ServerName) )
                {
                    // After a fresh install the server is recorded as this machine on port 5432
                    // and written as "name:port". This is the same one-line format that
                    // TesteVerbindungZuDBServer parses on a later run.
                    ServerName = Environment.MachineName; // auch localhost geht neuerdings..
                    ServerPort = "5432";

                    try
                    {
                        var inhalt = ServerName + ":" + ServerPort;
                        File.WriteAllText (Path.Combine (Datenverzeichnis, "y42-DB.cfg"), inhalt);
                    }
                    catch
                    {
                        txt_fehler.Text = "Beim Versuch, den installierten PostgreSQL-Server mit Ihrem yanis42-System zu verknüpfen trat ein Fehler auf.\nBitte überprüfen Sie Ihre Benutzerrechte.";

                        fehler = true;

                        return; // Exception wirft hier keinen/oder den falschen Text aus...
                    }
                }

                // Dann das Datenverzeichnis ablegen
                File.WriteAllText (Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData), "y42-Datenpfad.cfg"), Datenverzeichnis);

                // By this point the data directory path has also been written to y42-Datenpfad.cfg
                // under the common application data folder; a failure there is not caught
                // separately and ends in the outer catch with the exception message.
                DoEvents ();
                progress_daten.Value = 100.0;
                DoEvents ();


                DoEvents ();
                progress_y42DBAdmin.Value = 50.0;
                DoEvents ();

                // 2) y42-DB-Administration 2 A: User erstellen..

                // Mittlerweile kennen wir sicher den Server (wenn nicht neu installiert dann durch Nutzereingabe, ansonsten durch y42....cfg)
                if ( ServerName.ToLower () == Environment.MachineName.ToLower () )
                {
                    // From here on ServerName holds "localhost" for a local server, while the
                    // written y42-DB.cfg keeps the machine name.
                    ServerName = "localhost"; // Wenn der Server-Name auf den lokalen Computer verweist, dann kann das melteVia auch 'localhost' benutzen, was unalhängig von anderen y42-Systemen dann auch funktioniert..
                }

                // Single quotes are doubled so that the password stays one SQL string literal when
                // pasted into the CREATE USER statements below; null becomes an empty password.
                var dbPasswort = (DB.Passwort ?? "").Replace ("'", "''");

                // Connects to the server without naming a database, because the yanis42 database
                // may not exist yet; it is created at the end of this block.
                using ( var conn = new NpgsqlConnection (new NpgsqlConnectionStringBuilder ("Host=" + ServerName + ";Port=" + ServerPort) { Username = SuperUserName, Password = SuperUserPwd }.ConnectionString) ) // Verbindung zum Server (noch nicht zur DB)
                {
                    conn.Open ();

                    using ( var cmd = new NpgsqlCommand ("", conn) )
                    {
                        // 1) User/Admin-Rolle "y42_admins" anlegen, falls nicht schon vorhanden..
                        cmd.CommandText = "select 1 from pg_catalog.pg_roles where rolname = 'y42_admins'";

                        // "select 1" returns 1 when the row exists and null when it does not, so
                        // Convert.ToBoolean gives true or false. The same existence check guards
                        // each role, each user and the database, which lets the wizard run again
                        // against a server that already has them.
                        if ( Convert.ToBoolean (cmd.ExecuteScalar ()) == false ) // falls Role nicht schon vorhanden, anlegen..
                        {
                            using ( var cmd1 = new NpgsqlCommand ("\r\n                                CREATE ROLE y42_admins WITH NOLOGIN NOSUPERUSER INHERIT NOCREATEDB NOCREATEROLE REPLICATION;\r\n                                COMMENT ON ROLE y42_admins IS 'Die DB Administratoren der yanis42-DB';", conn) ) // Achtung: es geht weiter in diesem cmd...
                            {
                                cmd1.ExecuteScalar ();
                            }
                        }

                        // 2) User/User-Rolle "y42_users" anlegen, falls nicht schon vorhanden..
                        cmd.CommandText = "select 1 from pg_catalog.pg_roles where rolname = 'y42_users'";

                        if ( Convert.ToBoolean (cmd.ExecuteScalar ()) == false ) // falls Role nicht schon vorhanden, anlegen..
                        {
                            using ( var cmd1 = new NpgsqlCommand ("\r\n                                CREATE ROLE y42_users WITH NOLOGIN NOSUPERUSER INHERIT NOCREATEDB NOCREATEROLE NOREPLICATION;\r\n                                COMMENT ON ROLE y42_users IS 'Die DB User der yanis42-DB';", conn) ) // Achtung: es geht weiter in diesem cmd...
                            {
                                cmd1.ExecuteScalar ();
                            }
                        }

                        // 3) User "y42_admin" anlegen, falls nicht schon vorhanden..
                        cmd.CommandText = "select 1 from pg_catalog.pg_roles where rolname = 'y42_admin'";

                        if ( Convert.ToBoolean (cmd.ExecuteScalar ()) == false ) // falls User nicht schon vorhanden, anlegen..
                        {
                            // Both login users get the same password value; they inherit the
                            // rights of their NOLOGIN group roles, y42_admins and y42_users.
                            using ( var cmd1 = new NpgsqlCommand ("\r\n                                CREATE USER y42_admin WITH INHERIT IN ROLE y42_admins PASSWORD '" + dbPasswort + "';\r\n                                COMMENT ON ROLE y42_admin IS 'Der Admin der yanis2-DB';", conn) ) // Achtung: es geht weiter in diesem cmd...
                            {
                                cmd1.ExecuteScalar ();
                            }
                        }

                        // 4) User "y42_user" anlegen, falls nicht schon vorhanden..
                        cmd.CommandText = "select 1 from pg_catalog.pg_roles where rolname = 'y42_user'";

                        if ( Convert.ToBoolean (cmd.ExecuteScalar ()) == false ) // falls User nicht schon vorhanden, anlegen..
                        {
                            using ( var cmd1 = new NpgsqlCommand ("\r\n                                CREATE USER y42_user WITH INHERIT IN ROLE y42_users PASSWORD '" + dbPasswort + "';\r\n                                COMMENT ON ROLE y42_user IS 'Der User des yanis42-Systems';", conn) ) // Achtung: es geht weiter in diesem cmd...
                            {
                                cmd1.ExecuteScalar ();
                            }
                        }

                        // 4) Role y42_user an Role y42_admin bindern...
                        using ( var cmd1 = new NpgsqlCommand ("GRANT y42_users TO y42_admins; --der Admin darf alles was der User darf", conn) ) // Achtung: es geht weiter in diesem cmd...
                        {
                            // This grant has no existence check, so it runs on every pass; it
                            // gives y42_admins membership in y42_users.
                            cmd1.ExecuteScalar ();
                        }

                        // 1) Datenbank erzeugen
                        cmd.CommandText = "select 1 from pg_database where datname = 'yanis42'";

                        if ( Convert.ToBoolean (cmd.ExecuteScalar ()) == false ) // falls DB nicht schon vorhanden, anlegen..
                        {
                            // Creates the database owned by y42_admins with UTF8 encoding and
                            // fixed German Windows collation settings; this must finish before the
                            // next block connects to it.
                            using ( var cmd1 = new NpgsqlCommand ("\r\n                        -- Datenbank erstellen\r\n                        CREATE DATABASE yanis42\r\n                            WITH\r\n                            OWNER = 'y42_admins'\r\n                            ENCODING = 'UTF8'\r\n                            LC_COLLATE = 'German_Germany.1252'\r\n                            LC_CTYPE = 'German_Germany.1252'\r\n                            TABLESPACE = pg_default\r\n                            CONNECTION LIMIT = -1;\r\n                        COMMENT ON DATABASE yanis42 IS 'Die vom yanis42-System verwendete DB';", conn) ) // Achtung: es geht weiter in diesem cmd...so was gibt es und das muss ausgeführt werden..
                            {
                                cmd1.ExecuteScalar ();
                            }
                        }
                    }
                }

                // Jetzt die yanis42-DB administrieren ==> Wir loggen uns direkt auf sie ein....
                using ( var conn = new NpgsqlConnection (new NpgsqlConnectionStringBuilder ("Host=" + ServerName + ";Port=" + ServerPort + ";Database=yanis42") { Username = SuperUserName, Password = SuperUserPwd }.ConnectionString) ) // Verbindung direkt zur DB -also andere Verbindung
                {
                    // This is a new connection to the yanis42 database itself, because privileges,
                    // schemas and tables can only be set from inside that database.
                    conn.Open ();

                    // One multi-statement batch does the following: it shuts PUBLIC out, grants
                    // connect and usage to y42_users and everything to y42_admins, and sets
                    // default privileges for objects that y42_admins creates later. It then
                    // creates the y42 schema, the y42.dbupdates table and two functions. IF NOT
                    // EXISTS and CREATE OR REPLACE let the batch run again on an existing
                    // database.
                    using ( var cmd = new NpgsqlCommand ("\r\n                    REVOKE ALL ON Database yanis42 FROM public; -- shut out the general public\r\n                    REVOKE ALL ON Schema public FROM public; -- shut out the general public\r\n  \r\n                    GRANT ALL ON DATABASE yanis42 TO y42_admins;\r\n                    GRANT CONNECT ON DATABASE yanis42 TO y42_users; -- since we revoked from public\r\n\r\n                    GRANT USAGE ON Schema public TO y42_users;\r\n                    GRANT ALL ON Schema public TO y42_admins;\r\n\r\n                    ALTER DEFAULT PRIVILEGES FOR ROLE y42_admins REVOKE ALL ON TABLES FROM public;\r\n                    ALTER DEFAULT PRIVILEGES FOR ROLE y42_admins REVOKE ALL ON SEQUENCES FROM public;\r\n                    ALTER DEFAULT PRIVILEGES FOR ROLE y42_admins REVOKE ALL ON FUNCTIONS FROM public;\r\n                    ALTER DEFAULT PRIVILEGES FOR ROLE y42_admins REVOKE ALL ON TYPES FROM public;\r\n\r\n                    ALTER DEFAULT PRIVILEGES FOR ROLE y42_admins GRANT SELECT, INSERT, UPDATE, DELETE, TRUNCATE, REFERENCES, TRIGGER ON TABLES TO y42_users;\r\n                    ALTER DEFAULT PRIVILEGES FOR ROLE y42_admins GRANT USAGE, SELECT, UPDATE ON SEQUENCES TO y42_users;\r\n                    ALTER DEFAULT PRIVILEGES FOR ROLE y42_admins GRANT EXECUTE ON FUNCTIONS TO y42_users;\r\n                    ALTER DEFAULT PRIVILEGES FOR ROLE y42_admins GRANT USAGE ON TYPES TO y42_users;\r\n\r\n                    ALTER DEFAULT PRIVILEGES FOR ROLE y42_admins GRANT ALL ON TABLES TO y42_admins;\r\n                    ALTER DEFAULT PRIVILEGES FOR ROLE y42_admins GRANT ALL ON SEQUENCES TO y42_admins;\r\n                    ALTER DEFAULT PRIVILEGES FOR ROLE y42_admins GRANT ALL ON FUNCTIONS TO y42_admins;\r\n                    ALTER DEFAULT PRIVILEGES FOR ROLE y42_admins GRANT ALL ON TYPES TO y42_admins;\r\n\r\n                    -- Schema erzeugen, da die Update-Tabelle drin liegt...\r\n                    CREATE SCHEMA IF NOT EXISTS y42 AUTHORIZATION y42_admins;\r\n\r\n                    COMMENT ON SCHEMA y42 IS 'Alle Daten des Gesamt-Systems';\r\n\r\n                    GRANT ALL ON SCHEMA y42 TO y42_admins;\r\n                    GRANT USAGE ON SCHEMA y42 TO y42_users;\r\n\r\n                    -- Nun die Update-Tabelle erzeugen, damit der Owner (und dmait die Rechte) stimmen\r\n                    CREATE TABLE IF NOT EXISTS y42.dbupdates\r\n                    (\r\n                        schemaversionsid serial NOT NULL,\r\n                        scriptname character varying(255) NOT NULL,\r\n                        applied timestamp without time zone NOT NULL,\r\n                        CONSTRAINT PK_schemaversions_Id PRIMARY KEY (schemaversionsid)\r\n                    );\r\n                    ALTER TABLE y42.dbupdates OWNER to y42_admins;\r\n\r\n                    -- Jetzt noch 2 Funktionen erstellen, die wir unbedigt benötigen, um Tabellen anzulegen\r\n                    CREATE OR REPLACE FUNCTION y42.utc_now() returns timestamp as \r\n                    $$\r\n                    select now() at time zone 'utc';\r\n                    $$ language sql;\r\n\r\n                    CREATE OR REPLACE FUNCTION y42.update_geaendert_am() RETURNS trigger AS\r\n                    $$\r\n                    BEGIN\r\n                        NEW.geaendert_am = y42.utc_now(); \r\n                        RETURN NEW;\r\n                    END;\r\n                    $$ language 'plpgsql';\r\n                    ", conn) ) // Achtung: es geht weiter in diesem cmd...so was gibt es und das muss ausgeführt werden..
                    {
                        cmd.ExecuteScalar ();
                    }
                }


                DoEvents ();
                progress_y42DBAdmin.Value = 100.0;
                DoEvents ();


                // These two progress bars are set to 100 as fixed values, with no work between
                // their updates.
                DoEvents ();
                progress_kontrollzentrum.Value = 100.0;
                DoEvents ();



                DoEvents ();
                progress_systemdienste.Value = 100.0;
                DoEvents ();
                // Nun ist die Installation abgeschlossen..
            }
            catch ( Exception ex )
            {
                // Any exception not handled above shows its own message text on the error page.
                txt_fehler.Text = ex.Message;

                fehler = true;

                return;
            }
            finally
            {
                // 99) Weiter zur nächsten Seite..
                if ( fehler )
                {
                    // The finally block runs after every return inside the try, so each error path
                    // ends on the error page without switching tabs itself.
                    tabControlWizard.SelectedItem = tab_fehler;
                }
                else
                {
                    tabControlWizard.SelectedItem = tab_fertig;
                }
            }
        }

        /// <summary>
        /// Quotes one command-line argument by the usual Windows rules: backslashes before a quote
        /// are doubled and the quote gets escaped, and trailing backslashes are doubled so they do
        /// not escape the closing quote. Null is treated as an empty string.
        /// </summary>
        static string QuoteArgument (string value)
        {
            // Example: a"b becomes "a\"b", and c:\dir\ becomes "c:\dir\\"; an empty value becomes
            // "".
            return "\"" + Regex.Replace (Regex.Replace (value ?? "", @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }

        #endregion


        #region Fertig...

        void TabFertigAktiviert ()
        {
            // hier passiert nichts ..

        }
        #endregion

        #region Tabs...

        /// <summary>
        /// Dispatches each page's activation method, deferred through the dispatcher so it runs
        /// after the newly selected tab has been laid out. The welcome and error pages have no
        /// branch.
        /// </summary>
        void TabControlWizard_SelectionChanged (object sender, SelectionChangedEventArgs e)
        {
            var selectedTab = tabControlWizard.SelectedItem;

            if ( selectedTab == tab_datenverzeichnis ) // Datenverzeichnis auswählen
            {
                this.Dispatcher.BeginInvoke (System.Windows.Threading.DispatcherPriority.ContextIdle, new Action (delegate
                {
                    TabDatenverzeichnisAktiviert ();
                }));
            }
            else if ( selectedTab == tab_db_gefunden ) // DB gefunden
            {
                this.Dispatcher.BeginInvoke (System.Windows.Threading.DispatcherPriority.ContextIdle, new Action (delegate
                {
                    TabDBGefundenAktiviert ();
                }));
            }
            else if ( selectedTab == tab_db_installieren ) // DB noch installieren
            {
                this.Dispatcher.BeginInvoke (System.Windows.Threading.DispatcherPriority.ContextIdle, new Action (delegate
                {
                    TabDBInstallierenAktiviert ();
                }));
            }
            else if ( selectedTab == tab_los ) // Los geht's
            {
                this.Dispatcher.BeginInvoke (System.Windows.Threading.DispatcherPriority.ContextIdle, new Action (delegate
                {
                    TabLosAktiviert ();
                }));
            }
            else if ( selectedTab == tab_arbeite ) // Arbeite ...
            {
                // The work page uses the lower ApplicationIdle priority so the page can appear
                // before TabArbeiteAktiviert starts its long blocking work.
                this.Dispatcher.BeginInvoke (System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action (delegate
                {
                    TabArbeiteAktiviert ();
                }));
            }
            else if ( selectedTab == tab_fertig ) // Fertig
            {
                this.Dispatcher.BeginInvoke (System.Windows.Threading.DispatcherPriority.ContextIdle, new Action (delegate
                {
                    TabFertigAktiviert ();
                }));
            }
        }

        #endregion




        #region Handbuch
        /// <summary>
        /// Opens the manual's web address with the system's default handler through Process.Start.
        /// </summary>
        void Button_Click (object sender, RoutedEventArgs e)
        {
            Process.Start ("https://docs.example/yanis42/grundsystem");
        }
        #endregion


        #region Abbrechen

        /// <summary>
        /// Ends the process immediately with exit code 0 when the user confirms; No leaves the
        /// wizard where it is.
        /// </summary>
        void Button_Abbrechen_Click (object sender, RoutedEventArgs e)
        {
            if ( MessageBox.Show ("Möchten Sie die Installation des yanis42 Systems abbrechen und zu einem späteren Zeitpunkt fortführen?", "Installation abbrechen", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes )
            {
                Environment.Exit (0);
            }
        }
        #endregion



        #region DoEvents-Methode ..
        /// <summary>
        /// Uses the Windows Forms message pump to process pending window messages, so WPF controls
        /// changed during long synchronous work on this thread can repaint.
        /// </summary>
        protected void DoEvents ()
        {
            // Just let the pump run for all operations pending...
            System.Windows.Forms.Application.DoEvents ();
        }
        #endregion
    }
}
