/*
 * Keeps a diagnostic text log of timestamped, tagged entries. The public d and e overloads all go
 * through WriteToLog, which formats each entry and appends it under a shared lock. When the file
 * is missing it first writes a header describing the machine and runtime. Initialize runs once per
 * session under the same lock: it writes a header for an empty file, renames an oversized file
 * first, and otherwise swaps the old header for a fresh one while keeping the older entries below
 * it. The lock, the line counter and the cached path are static, so all callers share them.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Globalization;
using System.Windows.Baml2006;
using BLL = FirebaseMessagingHelper;
using System.Security.Principal;
using Microsoft.Win32;

namespace FirebaseMessagingHelper
{
    public class Log
    {
        private const string TAG = "Log";
        #region Public Properties
        public static bool Enabled
        {
            get { return _Enabled; }
            set { _Enabled = value; }
        }

        /// <summary>
        /// Stays null until both App.AppDataPath and App.LogFile are non-null, so every access
        /// retries the combine until then; the result is then cached until InitializePath clears
        /// it.
        /// </summary>
        public static string LogPath
        {
            get
            {
                if (_LogPath == null)
                {
                    if (App.AppDataPath != null && App.LogFile != null)
                    {
                        _LogPath = Path.Combine(App.AppDataPath, App.LogFile);
                    }
                }
                return _LogPath;
            }
        }

        public static string PersistentLogPath
        {
            get
            {
                if (_PersistentLogPath == null)
                {
                    _PersistentLogPath = Path.Combine(App.AppDataPath, "PersistentLog.txt");
                }
                return _PersistentLogPath;
            }
        }

        #endregion
        #region Public Members
        public static void d(string sTag, string sLine)
		{
			d(sTag, sLine, false);
		}

		/// <summary>
		/// bAssert has no effect here; the entry is written exactly as for the two-argument
		/// overload.
		/// </summary>
		public static void d(string sTag, string sLine, bool bAssert)
		{
			WriteToLog(sTag, sLine);
		}

		public static void d(string sTag, string sLine, Exception e)
		{
			// The exception text, including its stack trace, is joined to the message with ", " to
			// form a single entry.
			WriteToLog(sTag, sLine + ", " + e.ToString());
		}

		public static void e(string sTag, string sLine, Exception e)
		{
			WriteToLog(sTag, sLine + ", " + e.ToString());
		}

		public static void e(string sTag, string sLine)
		{
			WriteToLog(sTag, sLine);
		}
        #endregion
        #region Private Members
        /// <summary>
        /// Returns early unless logging is enabled or a debugger is attached, but only writes to
        /// disk when Enabled; with a debugger attached and logging disabled, the entry is formatted
        /// and the line counter still advances.
        /// </summary>
        protected static void WriteToLog(string sTag, string sLine)
		{
            
            if (!Log.Enabled && !Debugger.IsAttached)
            {
                return;
            }
            // This function still fails on occassion.  Bail if it is failing too much.
            if (LogLockFailureCount >= 5)
            {
                // LogLockFailureCount is only incremented, never reset, so after five lock
                // timeouts every later call returns here for the rest of the process.
                return;
            }
            string sLogEntry = null;
            var dt = DateTime.Now;
            var threadInfo = "";
            // Monitor is reentrant, so this also succeeds when the calling thread already holds
            // m_lock, as in Initialize or in WriteLogHeader's error path.
            if (Monitor.TryEnter(m_lock, 1000))  // Wait 1 sec, then give up
            {
                try
                {
                    // Marks entries written from background threads with "[BT] ", except when
                    // App.IsLibrary is set.
                    if (!App.IsLibrary && Thread.CurrentThread.IsBackground)
                    {
                        threadInfo = "[BT] ";
                    }
                    // Produces "<n> (yyyy-MM-dd HH:mm:ss[.fff]) [Tag] [BT] text" followed by CRLF;
                    // Line is read and incremented inside the lock, so entry numbers are unique
                    // and ascending within a process.
                    if (Log.ShowMilliseconds)
                        sLogEntry = "<" + Log.Line++ + "> (" + dt.ToString(App.DATETIME_FORMAT_CL_MILLISECONDS) + ") [" + sTag + "] " + threadInfo + sLine + "\r\n";
                    else
                        sLogEntry = "<" + Log.Line++ + "> (" + dt.ToString(App.DATETIME_FORMAT_CL) + ") [" + sTag + "] " + threadInfo + sLine + "\r\n";
                    if (Enabled)
                    {
                        // The header is written only when the file does not exist yet, so it
                        // always comes before the first entry of a new file.
                        if (!File.Exists(LogPath))
                        {
                            WriteLogHeader();
                        }
                        File.AppendAllText(LogPath, sLogEntry, Encoding.UTF8);
					}
                }
                catch (Exception ex)
                {
                    ex.ToString();
                }
                finally
                {
                    // Releases only on the path where TryEnter succeeded, so the lock is never
                    // exited without having been entered.
                    Monitor.Exit(m_lock);
                }
            }
            else
            {
                LogLockFailureCount++;
            }
        }

        /// <summary>
        /// Appends to an arbitrary file without taking m_lock and without checking Enabled; a null
        /// or whitespace path or line writes nothing, and the line is trimmed and stamped to the
        /// second.
        /// </summary>
        public static void WriteToFile(string sFile, string sLine)
		{
			if (string.IsNullOrWhiteSpace(sFile))
				return;

			if (string.IsNullOrWhiteSpace(sLine))
				return;

			DateTime dt = DateTime.Now;
			sLine = "(" + dt.ToString(App.DATETIME_FORMAT_CL) + ") " + sLine.Trim() + "\r\n";
			File.AppendAllText(sFile, sLine);
		}

		/// <summary>
		/// Takes the shared lock so that clearing cannot interleave with an append; by default the
		/// log is renamed rather than deleted.
		/// </summary>
		public static void Clear(bool bRenameLog = true)
		{
			lock (m_lock)
			{
				ClearNoLock(bRenameLog);
			}
		}

		/// <summary>
		/// Called directly by Initialize, which already holds m_lock; any I/O error is swallowed
		/// and leaves the file as it was.
		/// </summary>
		private static void ClearNoLock(bool bRenameLog = true)
		{
			try
			{
				if (File.Exists(LogPath))
				{
					if (bRenameLog)
						RenameLog();
					else
						File.Delete(LogPath);
				}
			}
			catch (Exception)
			{
			}
		}

        private static void WriteLogHeader()
        {
            if (WritingHeader)
            {
                return;
            }
            WritingHeader = true;
            try
            {
                StringBuilder sb = new StringBuilder();
                // The first and last dashed lines bound the header; Initialize relies on both to
                // find where the header ends.
                sb.Append("---------------- LOG START " + DateTime.Now.ToString(App.DATETIME_FORMAT_CL) + " ----------------\r\n");
                sb.Append("Version:                  " + Assembly.GetExecutingAssembly().GetName().Version.ToString() + "\r\n");
                sb.Append("Modified time:            " + new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime.ToString(App.DATETIME_FORMAT_CL) + "\r\n");
                sb.Append("Country:                  " + RegionInfo.CurrentRegion.DisplayName + " (" + RegionInfo.CurrentRegion.TwoLetterISORegionName + ")\r\n");
                sb.Append("Time Zone:                " + TimeZone.CurrentTimeZone.StandardName + "\r\n");
                sb.Append("System Language:          " + CultureInfo.CurrentCulture.DisplayName + " (" + CultureInfo.CurrentCulture.Name + ")\r\n");
                sb.Append("OS Version:               " + OSVersion + " (" + (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit") +")\r\n");
                sb.Append(".NET Version:             " + DotNetVersion + "\r\n");
                sb.Append("Screen Resolution:        " + SystemParameters.PrimaryScreenWidth.ToString() + "x" + SystemParameters.PrimaryScreenHeight.ToString() + " (Work Area: " + SystemParameters.WorkArea.ToString() + ")\r\n");
                sb.Append("Data Path:                " + App.AppDataPath + "\r\n");
                sb.Append("---------------------------------------------------------------\r\n");
                File.AppendAllText(LogPath, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Failures are logged as ordinary entries through d, which re-enters m_lock on the
                // same thread; WritingHeader keeps that entry from starting another header.
                d(TAG, "WriteLogHeader()", ex);
            }
            finally
            {
                WritingHeader = false;
            }
        }

        /// <summary>
        /// Reads the Release value of the .NET Framework 4 Full setup key and maps it to a version
        /// name through the switch; any unmatched value, 0 included, falls to the default branch
        /// and is shown raw.
        /// </summary>
        private static string DotNetVersion
        {
            get
            {
                string ret = "";
                long num = RegistryHelper.GetLong(Registry.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 0);
                switch (num)
                {
                    case 378389:
                        ret = "4.5";
                        break;
                    case 378675:
                        ret = "4.5.1";
                        break;
                    case 378758:
                        ret = "4.5.1";
                        break;
                    case 379893:
                        ret = "4.5.2";
                        break;
                    case 393295:
                        ret = "4.6";
                        break;
                    case 393297:
                        ret = "4.6";
                        break;
                    case 394254:
                        ret = "4.6.1";
                        break;
                    case 394271:
                        ret = "4.6.1";
                        break;
                    case 394802:
                        ret = "4.6.2";
                        break;
                    case 394806:
                        ret = "4.6.2";
                        break;
                    case 460798:
                        ret = "4.7";
                        break;
                    case 460805:
                        ret = "4.7";
                        break;
                    case 461308:
                        ret = "4.7.1";
                        break;
                    case 461310:
                        ret = "4.7.1";
                        break;
                    case 461808:
                        ret = "4.7.2";
                        break;
                    case 461814:
                        ret = "4.7.2";
                        break;
                    case 528040:
                        ret = "4.8";
                        break;
                    case 528049:
                        ret = "4.8";
                        break;
 
                    default:
                        ret = "Unknown (" + num.ToString() + ")";
                        break;
                }
                // Appends the CLR version and the raw Release number, so the result looks like
                // "4.8 (clr) (Release n)".
                ret +=  " ("+Environment.Version?.ToString()+") (Release " + num.ToString()+")";
                return ret;
			}
		}

        /// <summary>
        /// Names the OS from the major and minor version numbers; when no case matches, the name is
        /// empty and only the parenthesised VersionString remains.
        /// </summary>
        private static string OSVersion
        {
            get
            {
                string ret = "";
                Version version = System.Environment.OSVersion.Version;

                switch (version.Major) {
                    case 10:
                        ret = "Windows 10";
                        break;
                    case 6:
                        if (version.Minor == 3)
                        {
                            ret = "Windows 8.1";
                        }
                        else if (version.Minor == 2)
                        {
                            ret = "Windows 8";
                        }
                        else if (version.Minor == 1)
                        {
                            ret = "Windows 7";
                        }
                        else if (version.Minor == 0)
                        {
                            ret = "Windows Vista";
                        }
                        break;
                    case 5:
                        if (version.Minor == 2)
                        {
                            ret = "Windows XP Professional";
                        }
                        else if (version.Minor == 1)
                        {
                            ret = "Windows XP";
                        }
                        else if (version.Minor == 0)
                        {
                            ret = "Windows 2000";
                        }
                        break;
                    case 4:
                        ret = "Windows NT 4.0";
                        break;
                }

                ret += " (" + System.Environment.OSVersion.VersionString + ")";
                return ret;
            }
        }

        #endregion
        #region Initialize
        /// <summary>
        /// FileInfo.Length throws when the file is missing, so callers check Exists first, as
        /// Initialize does through short-circuit evaluation.
        /// </summary>
        public static long Length
		{
			get
            {
                var fileInfo = new System.IO.FileInfo(LogPath);
                return fileInfo.Length;
            }
		}
        public static bool Exists
        {
            get
            {
                var fileInfo = new System.IO.FileInfo(LogPath);
                return fileInfo.Exists;
			}
		}
        // Long enough to never be hit, but short enough to not impact load or save times
        private const long MAX_SIZE = 10000000;
		public static void Initialize()
		{
			if (!Enabled)
				return;
			
			try
			{
				lock (m_lock)
				{
					// An empty or missing file only needs a header; no old header has to be
					// removed.
					if (!Exists || Length == 0)
					{
						WriteLogHeader();
					}
					else if (Length > MAX_SIZE) // Log got too big.  Lets just drop it.
                    {
                        // The oversized log becomes the "-1" backup and a new file starts with a
                        // header.
                        ClearNoLock(true); // Rename it
						WriteLogHeader();
					}
					else
					{
						// Reached when the file exists, is non-empty and is within the size limit.
						Byte[] bytes = File.ReadAllBytes(LogPath);
						int offset = 0;
                        string text = null;
                        if (bytes != null && bytes.Length > 0)
                        {
                            // See if it begins with UTF-8 byte order marks.  If so, we must use that particular encoding and ignore BOM.
                            // https://stackoverflow.com/questions/1498879/reading-bom-bits-but-getpreamble-methods-always-return-zero
                            if (bytes.Length > 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf)
                            {
                                offset = 3;
                                text = Encoding.UTF8.GetString(bytes, offset, bytes.Length - offset);
                            }
                            else
                            {
                                text = Encoding.ASCII.GetString(bytes, offset, bytes.Length - offset);
                            }
                            // Worked case: for "----LOG START----\r\nVersion...\r\n-----\r\n<1>
                            // ...", the first IndexOf finds the end of the start line, the second
                            // finds the closing dashed line, the third finds its newline, and the
                            // text from "<1>" onward is kept.
                            if (text.StartsWith("---------"))
                            {
                                offset = text.IndexOf("\n");
                                offset = text.IndexOf("---------", offset + 1);
                                offset = text.IndexOf("\n", offset + 1);
                                text = text.Substring(offset + 1);
                                // The order matters: the old file is deleted, a fresh header is
                                // written first, and the kept entries are appended after it.
                                ClearNoLock(false);
                                WriteLogHeader();
                                File.AppendAllText(LogPath, text, Encoding.UTF8);
                            }
                        }                        
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// "FirebaseMessagingHelper.log" becomes "FirebaseMessagingHelper-1.log"; any earlier backup
		/// is deleted first because File.Move fails if the target exists, so only one backup is ever
		/// kept.
		/// </summary>
		private static void RenameLog()
		{
			if (File.Exists(LogPath))
			{
				var newLogPath = Path.ChangeExtension(LogPath, null) + "-1" + Path.GetExtension(LogPath);
				if (File.Exists(newLogPath))
					File.Delete(newLogPath);
				File.Move(LogPath, newLogPath);
			}
		}

		/// <summary>
		/// The next LogPath access combines App.AppDataPath and App.LogFile again.
		/// </summary>
		public static void InitializePath()
		{
			// Allow it to be re-initialized
			_LogPath = null;
		}
        #endregion
        /// <summary>
        /// Static, so the numbering continues across every caller for the lifetime of the process;
        /// it restarts at 1 in each new process.
        /// </summary>
        protected static int Line = 1; // Persists between different instances
        private static bool _Enabled = false;
        public static bool ShowMilliseconds = false;
        /// <summary>
        /// Guards the log file and the Line counter; every write, clear and initialize goes through
        /// it.
        /// </summary>
        private static Object m_lock = new Object();
        private static string _LogPath = null;
        private static string _PersistentLogPath = null;
        private static int LogLockFailureCount = 0;
        private static bool WritingHeader = false;

    }
}
