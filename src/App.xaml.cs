/*
 * Runs a WPF process that reads settings from its command line, listens on a named pipe for one
 * request and, for a send request, pushes a Wi-Fi sync notification through
 * FirebaseCloudMessagingHelper and then exits. OnStartup parses the arguments and either exits at
 * once when no pipe name is given or calls OpenPipeListener. WaitForPipeMessage reads one message
 * on a worker task. Its continuation, run on the captured synchronization context, starts the next
 * read unless PipeListenerCancel is set and passes the decoded message to OnPipeMessage. PipeName,
 * PipeListener and PipeListenerCancel are shared between the UI thread and these worker tasks.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace FirebaseMessagingHelper {
	public partial class App : Application {
		private const string TAG = nameof(App);

		/// <summary>
		/// Filled from the current user's registry when the class is first used; OnStartup
		/// overwrites it if an appdatapath argument is passed.
		/// </summary>
		public static string AppDataPath { get; set; } = GetAppDataPathFromRegistry();
		public static string LogFile { get; } = "FirebaseMessagingHelper.log";

		public static bool IsLibrary { get; } = false;

		public const string DATETIME_FORMAT_CL = "yyyy-MM-dd HH:mm:ss";
		public const string DATETIME_FORMAT_CL_MILLISECONDS = "yyyy-MM-dd HH:mm:ss.fff";
		public const string DATE_FORMAT_CL = "yyyy-MM-dd";

		public static string AppName { get; } = "BradaVex";

		public static string RegistryAppPathCL => $@"Software\BradaVex\{AppName}\DataPath";
		public static string GetAppDataPathFromRegistry() {
			// Reads the value at RegistryAppPathCL under HKEY_CURRENT_USER through
			// RegistryHelper.GetString, passing a fixed Program Files folder and null as the
			// further arguments.
			return RegistryHelper.GetString(Registry.CurrentUser, RegistryAppPathCL, @"c:\program files (x86)\companionlink", null);
		}
		/// <summary>
		/// Blank or null IDs give an empty string, "AppName" is answered from the AppName property,
		/// and any other ID goes to FindResource, which throws when no resource has that key.
		/// </summary>
		public static string GetString(string sResourceID) {
			if (string.IsNullOrWhiteSpace(sResourceID)) {
				return "";
			}
			string sString = "";
			switch (sResourceID) {
				case "AppName":
					sString = AppName;
					break;
				default:
					return (string)Application.Current.FindResource(sResourceID);
			}
			return sString;
		}
		/// <summary>
		/// Formats with the longest leading run of non-null values: GetString("X", "a", null, "c")
		/// passes only "a". Unlike the one-argument overload, "AppName" is not special-cased here.
		/// </summary>
		public static string GetString(string sResourceID, string value1, string value2 = null, string value3 = null) {
			string sString = (string)Current.FindResource(sResourceID);
			if ((value1 != null) && (value2 != null) && (value3 != null)) {
				sString = string.Format(sString, value1, value2, value3);
			} else if ((value1 != null) && (value2 != null)) {
				sString = string.Format(sString, value1, value2);
			} else if (value1 != null) {
				sString = string.Format(sString, value1);
			}
			return sString;
		}

		/// <summary>
		/// Used as the name for both pipes the listener opens; set only from the pipename argument.
		/// </summary>
		private string PipeName { get; set; }

		/// <summary>
		/// When set by the showdebugprompt argument, a message box appears after the pipes open and
		/// before the first read starts.
		/// </summary>
		public bool ShowDebugPrompt;

		/// <summary>
		/// Returns everything after the first '=', so "pipename=a=b" yields "a=b" and "pipename="
		/// yields an empty string; an argument without '=' gives null.
		/// </summary>
		private static string GetCommandValue(string sArg) {
			if ((sArg != null) && (sArg.Contains("="))) {
				return sArg.Substring(sArg.IndexOf("=") + 1);
			}
			return null;
		}

		protected override void OnStartup(StartupEventArgs e) {
			base.OnStartup(e);

			bool bEnableLogging = true;

			bool bExit = false;

			// Each switch matches case-insensitively with a '-' prefix, a '/' prefix or no prefix;
			// unknown arguments are ignored and a repeated switch keeps its last value.
			if ((e.Args != null) && (e.Args.Length > 0)) {
				foreach (var sArg in e.Args) {
					if (sArg.StartsWith("-appdatapath=", StringComparison.InvariantCultureIgnoreCase) ||
						sArg.StartsWith("appdatapath=", StringComparison.InvariantCultureIgnoreCase) ||
						sArg.StartsWith("/appdatapath=", StringComparison.InvariantCultureIgnoreCase)) {
						AppDataPath = GetCommandValue(sArg);
					} else if (sArg.Equals("-log", StringComparison.InvariantCultureIgnoreCase) ||
						sArg.Equals("log", StringComparison.InvariantCultureIgnoreCase) ||
						sArg.Equals("/log", StringComparison.InvariantCultureIgnoreCase)) {
						bEnableLogging = true;
					} else if (sArg.StartsWith("-pipename=", StringComparison.InvariantCultureIgnoreCase) ||
						sArg.StartsWith("pipename=", StringComparison.InvariantCultureIgnoreCase) ||
						sArg.StartsWith("/pipename=", StringComparison.InvariantCultureIgnoreCase)) {
						PipeName = GetCommandValue(sArg);
					} else if (sArg.Equals("-showdebugprompt", StringComparison.InvariantCultureIgnoreCase) ||
						sArg.Equals("showdebugprompt", StringComparison.InvariantCultureIgnoreCase) ||
						sArg.Equals("/showdebugprompt", StringComparison.InvariantCultureIgnoreCase)) {
						ShowDebugPrompt = true;
					}
				}
			}

			if (bEnableLogging) {
				Log.Enabled = true;
				Log.d(TAG, "Logging enabled");
			}

			if (e.Args != null) {
				Log.d(TAG, "Args: " + e.Args.Length);
				foreach (string sArg in e.Args) {
					Log.d(TAG, "Arg: " + sArg);
				}
			}

			// Without a pipe name there is nothing to listen on, so the process exits with code 0
			// right after startup.
			if (string.IsNullOrWhiteSpace(PipeName)) {
				Log.d(TAG, "Pipes not specified");
				bExit = true;
			} else {
				OpenPipeListener();
			}

			if (bExit) {
				Environment.Exit(0);
			}
		}

		protected void OpenPipeListener() {
			// A listener that is already connected is left alone; otherwise an existing instance
			// is reused or a new one is created.
			if ((PipeListener != null) && (PipeListener.IsConnected)) {
				return;
			}
			if (PipeListener == null) {
				PipeListener = new SellazaPipeHelper();
			}
			string sDataPipeName = PipeName;
			if (PipeListener.OpenPipes(sDataPipeName, sDataPipeName)) {
				Log.d(TAG, "OpenPipeListener() opened pipes");
				// Cleared before the first read so that the continuation in WaitForPipeMessage
				// keeps starting new read cycles.
				PipeListenerCancel = false;

				if (ShowDebugPrompt) {
					MessageBox.Show("Connect now");
				}

				WaitForPipeMessage();
			} else {
				Log.d(TAG, "OpenPipeListener() failed to create pipes");
			}
		}

		private SellazaPipeHelper PipeListener;
		private bool PipeListenerCancel;
		/// <summary>
		/// Holds the most recent read task; each call to WaitForPipeMessage replaces it.
		/// </summary>
		private Task<List<object>> PipeListenerTask;

		/// <summary>
		/// Runs one read cycle on the thread pool and chains the next cycle from the continuation,
		/// so only one read is pending at a time. The result list holds the message code followed
		/// by its string parameters, and it stays empty when nothing was read.
		/// </summary>
		private void WaitForPipeMessage() {
			PipeListenerTask = Task.Run(() => {
				SellazaPipeHelper.SellazaPipeParameters ilParams = null;
				int iMessage = -1;
				List<object> returnParams = new List<object>();
				try {
					//if pipes disconnected (possibly due to error), reestablish pipes
					if (!PipeListener.IsConnected &&
						!PipeListener.ConnectPipes(10000) &&
						!PipeListenerCancel) {

						// Reached only when the pipe is disconnected, a connect attempt has failed
						// and no cancel is pending; the pipes are rebuilt and given one more
						// connect attempt.
						PipeListener.RecreatePipes();
						PipeListener.ConnectPipes(10000);
					}

					if ((!PipeListenerCancel) && (PipeListener.IsConnected)) {
						ilParams = PipeListener.ReadParametersFromPipe();
						if (ilParams != null) {
							// Parameters are read in the order the sender wrote them: the code
							// first, then for SendMessageAndExit the token, IP address and
							// notification text. They are added to the result in that order so
							// SendMessage can read them by position.
							ilParams.ReadParameterInt(out iMessage);
							returnParams.Add((PipeMessage)iMessage);
							if (iMessage == (int)PipeMessage.SendMessageAndExit) {
								string sToken = null;
								string sIPAddress = null;
								string sNotificationText = null;
								ilParams.ReadParameterString(out sToken);
								ilParams.ReadParameterString(out sIPAddress);
								ilParams.ReadParameterString(out sNotificationText);
								returnParams.Add(sToken);
								returnParams.Add(sIPAddress);
								returnParams.Add(sNotificationText);
							}
						}
					}
				} catch (Exception ex) {
					// After a failed read the pipes are closed, reopened under the same name and
					// given one connect attempt, and whatever was added to the result before the
					// exception is still returned.
					Log.e(TAG, "WaitForPipeMessage()", ex);
					string sDataPipeName = PipeName;
					PipeListener.ClosePipes();
					PipeListener.OpenPipes(sDataPipeName, sDataPipeName);
					//wait for connection for 10 seconds
					PipeListener.ConnectPipes(10000);
				}
				return returnParams;
			});

			//after PipeListenerTask
			PipeListenerTask.ContinueWith((task) => {

				//unless cancelled, restart pipes broker

				if (!PipeListenerCancel) {
					// The next cycle is started before this message is handled. The first chain is
					// registered from OnStartup on the UI thread, and later chains are registered
					// from inside this continuation, so every continuation keeps that context.
					WaitForPipeMessage();
				} else {
					Log.d(TAG, "WaitForPipeMessage() closing");
				}

				List<object> list = task.Result;
				// -1 marks an empty result, and no handler runs for it; otherwise the code is
				// removed so the handlers receive only the parameters.
				int iMessage = ((list != null) && (list.Count > 0)) ? (int)list[0] : -1;
				if (iMessage != -1) {
					list.RemoveAt(0);
					OnPipeMessage((PipeMessage)iMessage, list);
				}

			}, TaskScheduler.FromCurrentSynchronizationContext());
		}

		/// <summary>
		/// Integer codes sent over the pipe; 0 asks for a notification to be sent before the
		/// process exits.
		/// </summary>
		public enum PipeMessage {
			SendMessageAndExit = 0,
		}

		/// <summary>
		/// A code with no matching enum member is logged as unsupported.
		/// </summary>
		private void OnPipeMessage(PipeMessage message, List<object> list) {
			Log.d(TAG, $"OnPipeMessage({message.ToString()})");
			if (message == PipeMessage.SendMessageAndExit) {
				SendMessageAndExit(list);
			} else {
				Log.e(TAG, $"OnPipeMessage({message.ToString()}) Unsupported");
			}
		}

		/// <summary>
		/// The process closes the pipes and exits after a single send attempt, whether or not the
		/// send succeeded.
		/// </summary>
		private void SendMessageAndExit(List<object> list) {
			SendMessage(list);
			PipeListener.ClosePipes();
			Log.d(TAG, "Exiting...");
			Environment.Exit(0);
		}

		private void SendMessage(List<object> list) {
			if ((list == null) || (list.Count < 2)) {
				Log.e(TAG, $"SendMessage() Insufficient parameters");
				return;
			}

			// Items are read by position in the order WaitForPipeMessage added them; any item that
			// is not a string becomes null through the as cast.
			int index = 0;
			string sToken = list[index++] as string;
			string sIPAddress = list[index++] as string;
			string sNotificationText = list[index++] as string;
			string sError = null;

			Log.d(TAG, $"Sending message...");
			// The outcome is only logged; the pipe client receives no reply.
			if (FirebaseCloudMessagingHelper.SendStartWifiSyncMessage(sToken,
				sIPAddress,
				sNotificationText,
				out sError)) {
				Log.d(TAG, $"Done sending message");
			} else {
				Log.e(TAG, $"SendMessage() failed {sError}");
			}
		}
	}
}
