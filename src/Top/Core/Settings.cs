/*
 * Holds the client's configuration, read from config.ini when the object is built. Connection
 * limits and the listen port live in a MonoTorrent EngineSettings object, and the rest live in
 * private fields. Every property setter writes its own key to the file at once, and updateSettings
 * rewrites every key. Intervals are kept in milliseconds in memory and in seconds in the file. The
 * semicolon-separated torrent list names the INI sections that hold each program's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Top.Core;
using MonoTorrent.Client;
using Top.Utilites;
using System.IO;

namespace Top.Core
{
    public class Settings
    {
        /// <summary>
        /// Proxy credentials. After loadSettings, the string fields default to empty and port
        /// defaults to 0.
        /// </summary>
        public struct Proxy
        {
            public string server;
            public int port;
            public string user;
            public string password;

            public override string ToString()
            {
                // A proxy string is produced only when all four parts are set: server "p", port
                // 8080, user "u", password "x" gives "p:8080@u:x". If any part is missing, the
                // result is empty.
                if ((this.server.Length > 0) && (this.port != 0) && (this.user.Length > 0) && (this.password.Length > 0))
                    return this.server + ":" + this.port + "@" + this.user + ":" + this.password;
                else
                    return "";
            }
        }

        /// <summary>
        /// Settings for one program. Its name is both an entry in the torrent list and the INI
        /// section that holds the other four keys.
        /// </summary>
        public struct ProgramSetting
        {
            public string name;
            public string title;
            public string outputPath;
            public string processes;
            public string revisionPath;

            public override string ToString()
            {
                // Formats as name(title)@processes:outputPath;rev:revisionPath.
                return this.name + "(" + this.title + ")@" + this.processes + ":" + this.outputPath + ";rev:" + this.revisionPath;
            }

        }

        /// <summary>
        /// Factor between the seconds stored in config.ini and the milliseconds held in memory.
        /// </summary>
        private const int MILLISECONDS = 1000;

        /// <summary>
        /// Backs maxConnections, the speed limits and listenPort, which have no fields of their
        /// own.
        /// </summary>
        private EngineSettings settingsEngine_;
        private int uploadSlots_;
        private int minTimeBetweenReviews_;
        /// <summary>
        /// Public fields with no persisting setter: the two tracker URLs reach the file only
        /// through updateSettings, like the default peer address.
        /// </summary>
        public string urlTorrentTracker;
        public string urlReserveTracker;
        public string defaultPeer;
        private string torrents_;
        private Proxy proxy_;
        private int intervalUpdate_;
        private int closeProcessInterval_;
        private int intervalWaitInstaller_;
        private int intervalCheckConn_;
        private int timeoutWebRequest_;
        private string startableProgram_;
        private string outputPath_; 
        private string processes_;
        private string updateLink_;
        private string updateFiles_;

        /// <summary>
        /// Built by loadSettings from the torrent list. The getter returns the array itself, so
        /// edits to its elements are saved by the next updateSettings.
        /// </summary>
        private ProgramSetting[] programSettings_;

        public EngineSettings settingsEngine
        {
            get { return this.settingsEngine_; }
        }

        /// <summary>
        /// Each setter below follows the same order: change the in-memory value, then open
        /// config.ini and write that one key.
        /// </summary>
        public int maxConnections
        {
            get { return this.settingsEngine_.GlobalMaxConnections; }
            set
            {
                this.settingsEngine_.GlobalMaxConnections = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Connections", "MaxConnections", value);
            }
        }

        public int maxDownloadSpeed
        {
            get { return this.settingsEngine_.GlobalMaxDownloadSpeed; }
            set
            {
                this.settingsEngine_.GlobalMaxDownloadSpeed = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Connections", "MaxDownloadSpeed", value);
            }
        }

        public int maxUploadSpeed
        {
            get { return this.settingsEngine_.GlobalMaxUploadSpeed; }
            set
            {
                this.settingsEngine_.GlobalMaxUploadSpeed = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Connections", "MaxUploadSpeed", value);
            }
        }

        public int listenPort
        {
            get { return this.settingsEngine_.ListenPort; }
            set
            {
                this.settingsEngine_.ListenPort = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Connections", "ListenPort", value);
            }
        }


        public int uploadSlots
        {
            get { return this.uploadSlots_; }
            set
            {
                this.uploadSlots_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Connections", "UploadSlots", value);
            }
        }

        public int minTimeBetweenReviews
        {
            get { return this.minTimeBetweenReviews_; }
            set
            {
                this.minTimeBetweenReviews_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Connections", "MinTimeBetweenReviews", value);
            }
        }


        public string torrents
        {
            get { return this.torrents_; }
            set
            {
                this.torrents_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("URL", "Torrents", value);
            }
        }

        public Proxy proxy
        {
            get { return this.proxy_; }
            set
            {
                this.proxy_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Proxy", "Server", proxy_.server);
                file.WriteValue("Proxy", "Port", proxy_.port);
                file.WriteValue("Proxy", "User", proxy_.user);
                file.WriteValue("Proxy", "Password", proxy_.password);

            }
        }

        /// <summary>
        /// The value is in milliseconds and is stored in seconds by integer division. For example,
        /// 2500 ms writes 2, which reloads as 2000 ms.
        /// </summary>
        public int intervalUpdate
        {
            get { return this.intervalUpdate_; }
            set
            {
                this.intervalUpdate_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Intervals", "IntervalUpdate", value / MILLISECONDS);
            }
        }

        public int closeProcessInterval
        {
            get { return this.closeProcessInterval_; }
            set
            {
                this.closeProcessInterval_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Intervals", "IntervalCloseProcess", value / MILLISECONDS);
            }
        }
        
        public int IntervalWaitInstaller
        {
            get { return this.intervalWaitInstaller_; }
            set
            {
                this.intervalWaitInstaller_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Intervals", "IntervalWaitInstaller", value / MILLISECONDS);
            }
        }

        public int intervalCheckConn
        {
            get { return this.intervalCheckConn_; }
            set
            {
                this.intervalCheckConn_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Intervals", "IntervalCheckConnection", value / MILLISECONDS);
            }
        }

        public int timeoutWebRequest
        {
            get { return this.timeoutWebRequest_; }
            set
            {
                this.timeoutWebRequest_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Intervals", "TimeoutWebRequest", value / MILLISECONDS);
            }
        }

        public string startableProgram
        {
            get { return this.startableProgram_; }
            set
            {
                this.startableProgram_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Program", "Exec", value);
            }
        }

        public string outputPath
        {
            get { return this.outputPath_; }
            set
            {
                this.outputPath_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Program", "OutputPath", value);
            }
        }

        public string processes
        {
            get { return this.processes_; }
            set
            {
                this.processes_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Program", "Processes", value);
            }
        }

        public string updateLink
        {
            get { return this.updateLink_; }
            set
            {
                this.updateLink_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Updater", "Link", value);
            }
        }

        public string updateFiles
        {
            get { return this.updateFiles_; }
            set
            {
                this.updateFiles_ = value;
                IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
                file.WriteValue("Updater", "Files", value);
            }
        }


        public ProgramSetting[] programSettings
        {
            get { return this.programSettings_; }
        }

        /// <summary>
        /// loadSettings' return value is ignored here, so a missing file simply leaves the defaults
        /// in place.
        /// </summary>
        public Settings()
        {
            this.settingsEngine_ = new EngineSettings();
            loadSettings();
        }

        /// <summary>
        /// Writes every setting back, including the tracker URLs that have no persisting setter.
        /// </summary>
        public void updateSettings()
        {
            IniFile file = new IniFile(Const.PATH_DATA + "config.ini");

            file.WriteValue("Connections", "MaxConnections", this.settingsEngine_.GlobalMaxConnections);
            file.WriteValue("Connections", "MaxDownloadSpeed", this.settingsEngine_.GlobalMaxDownloadSpeed);
            file.WriteValue("Connections", "MaxUploadSpeed", this.settingsEngine_.GlobalMaxUploadSpeed);
            file.WriteValue("Connections", "UploadSlots", this.uploadSlots_);
            file.WriteValue("Connections", "MinTimeBetweenReviews", this.minTimeBetweenReviews_);
            file.WriteValue("Connections", "ListenPort", this.settingsEngine_.ListenPort);
            
            file.WriteValue("Proxy", "Server", this.proxy_.server);
            file.WriteValue("Proxy", "Port", this.proxy_.port);
            file.WriteValue("Proxy", "User", this.proxy_.user);
            file.WriteValue("Proxy", "Password", this.proxy_.password);
            
            // Converts milliseconds back to whole seconds, matching the multiplication in
            // loadSettings.
            file.WriteValue("Intervals", "IntervalUpdate", this.intervalUpdate_ / MILLISECONDS);
            file.WriteValue("Intervals", "IntervalCloseProcess", this.closeProcessInterval_ / MILLISECONDS);
            file.WriteValue("Intervals", "IntervalWaitInstaller", this.intervalWaitInstaller_ / MILLISECONDS);
            file.WriteValue("Intervals", "IntervalCheckConnection", this.intervalCheckConn_ / MILLISECONDS);
            file.WriteValue("Intervals", "TimeoutWebRequest", this.timeoutWebRequest_ / MILLISECONDS);
            
            file.WriteValue("URL", "Tracker", this.urlTorrentTracker);
            file.WriteValue("URL", "ReserveTracker", this.urlReserveTracker);
            file.WriteValue("URL", "DefaultPeer", this.defaultPeer);
            file.WriteValue("URL", "Torrents", this.torrents_);

            file.WriteValue("Updater", "Link", this.updateLink_);
            file.WriteValue("Updater", "Files", this.updateFiles_);

            // Each program's keys go into the section named after it, so two entries with the same
            // name write to one section.
            for (int i = 0; i < this.programSettings_.Length; i++)
            {
                file.WriteValue(this.programSettings_[i].name, "Title", this.programSettings_[i].title);
                file.WriteValue(this.programSettings_[i].name, "OutputPath", this.programSettings_[i].outputPath);
                file.WriteValue(this.programSettings_[i].name, "Processes", this.programSettings_[i].processes);
                file.WriteValue(this.programSettings_[i].name, "RevisionPath", this.programSettings_[i].revisionPath);
            }
        }

        /// <summary>
        /// Reads each key, using the given default when the key is absent, then reports whether
        /// config.ini existed. The existence check runs first, before the listenPort setter writes
        /// the file, and defaults are still applied when it returns false.
        /// </summary>
        public bool loadSettings() // return false, если не обнаружен файл
        {
            IniFile file = new IniFile(Const.PATH_DATA + "config.ini");
            bool IsConfigFileExist = File.Exists(Const.PATH_DATA + "config.ini");

            this.settingsEngine_.GlobalMaxConnections = file.readValueInt("Connections", "MaxConnections", 150);
            this.settingsEngine_.GlobalMaxDownloadSpeed = file.readValueInt("Connections", "MaxDownloadSpeed", 0);
            this.settingsEngine_.GlobalMaxUploadSpeed = file.readValueInt("Connections", "MaxUploadSpeed", 0);
            this.uploadSlots_ = file.readValueInt("Connections", "UploadSlots", 10);
            this.minTimeBetweenReviews_ = file.readValueInt("Connections", "MinTimeBetweenReviews", 30);
            // Goes through the listenPort property rather than the engine field, so loading also
            // writes the port back to config.ini.
            this.listenPort = file.readValueInt("Connections", "ListenPort", 5128);
            
            this.proxy_.server = file.ReadValue("Proxy", "Server", "");
            this.proxy_.port = file.readValueInt("Proxy", "Port", 0);
            this.proxy_.user = file.ReadValue("Proxy", "User", "");
            this.proxy_.password = file.ReadValue("Proxy", "Password", "");

            // The file holds seconds: the default 2160 s becomes 2,160,000 ms here.
            this.intervalUpdate_ = file.readValueInt("Intervals", "IntervalUpdate", 2160) * MILLISECONDS;
            this.closeProcessInterval_ = file.readValueInt("Intervals", "IntervalCloseProcess", 900) * MILLISECONDS;
            this.intervalWaitInstaller_ = file.readValueInt("Intervals", "IntervalWaitInstaller", 1800) * MILLISECONDS;
            this.intervalCheckConn_ = file.readValueInt("Intervals", "IntervalCheckConnection", 30) * MILLISECONDS;
            this.timeoutWebRequest_ = file.readValueInt("Intervals", "TimeoutWebRequest", 60) * MILLISECONDS;
            
            this.urlTorrentTracker = file.ReadValue("URL", "Tracker", "");
            this.urlReserveTracker = file.ReadValue("URL", "ReserveTracker", "");
            this.defaultPeer = file.ReadValue("URL", "DefaultPeer", "203.0.113.10:2712");
            this.torrents_ = file.ReadValue("URL", "Torrents", "");
            
            this.updateLink_ = file.ReadValue("Updater", "Link", "");
            this.updateFiles_ = file.ReadValue("Updater", "Files", "");

            // The program list comes from the URL/Torrents string: "a;b" gives two entries read
            // from sections a and b.
            string[] arrName = this.getTorrentsArr();
            this.programSettings_ = new ProgramSetting[arrName.Length];
            for (int i = 0; i < this.programSettings_.Length; i++)
            {
                this.programSettings_[i] = new ProgramSetting();
                this.programSettings_[i].name = arrName[i];
                this.programSettings_[i].title = file.ReadValue(arrName[i], "Title");
                this.programSettings_[i].outputPath = file.ReadValue(arrName[i], "OutputPath");
                this.programSettings_[i].processes = file.ReadValue(arrName[i], "Processes");
                this.programSettings_[i].revisionPath = file.ReadValue(arrName[i], "RevisionPath");
            }

            return IsConfigFileExist;
        }

        /// <summary>
        /// Splits on ';' by hand. Trace: "a;b" gives "a", then "b". "a;;b" keeps an empty middle
        /// entry. A trailing ";" adds nothing, and an empty string gives an empty array.
        /// </summary>
        public static string[] getArr(string strArr)
        {
            string strPrograms = strArr;
            List<string> listArr = new List<string>();
            while (strPrograms.Length > 0)
            {
                int pos = strPrograms.IndexOf(";");
                if (pos < 0)
                    pos = strPrograms.Length;
                string str = strPrograms.Substring(0, pos);
                // When the last piece has been taken (pos equals the length), the remainder
                // becomes empty so the loop ends.
                strPrograms = pos < strPrograms.Length ? strPrograms.Substring(pos + 1) : "";
                listArr.Add(str);
            }
            return listArr.ToArray();
        }

        public static string[] getProcessesArr(ProgramSetting progSetting)
        {
            return getArr(progSetting.processes);
        }

        public string[] getTorrentsArr()
        {
            return getArr(this.torrents_);
        }

        /// <summary>
        /// Returns the first entry whose name matches exactly, which is case-sensitive. An unknown
        /// name yields a default struct whose string fields are all null.
        /// </summary>
        public ProgramSetting getProgramSetting(string nameTorrent)
        {
            foreach (ProgramSetting prgst in this.programSettings_)
            {
                if (prgst.name.Equals(nameTorrent))
                {
                    return prgst;
                }
            }
            return new ProgramSetting();
        }


    }
}
