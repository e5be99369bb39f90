/*
 * Sends Firebase Cloud Messaging notifications that tell a device to start a Wi-Fi sync.
 * SendStartWifiSyncMessage builds the data payload and hands it to SendMessage, which adds the
 * notification text, sends it through the default FirebaseMessaging instance and turns known
 * failures into an error string. The FirebaseApp is created lazily from a service credential that
 * AesEncryptionHelper decrypts in memory, and it is cached in a static field.
 */
using Google.Apis.Auth.OAuth2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FirebaseMessagingHelper {
	static class FirebaseCloudMessagingHelper {
		private const string TAG = nameof(FirebaseCloudMessagingHelper);
		
		/// <summary>
		/// Keys of the data payload; SendStartWifiSyncMessage fills the ACTION, ID and IPADDRESS
		/// keys.
		/// </summary>
		private const string MESSAGE_DATA_NAME = "DPC.FCM.Name";
		private const string MESSAGE_DATA_PHONE = "DPC.FCM.Phone";
		private const string MESSAGE_DATA_ACTION = "DPC.FCM.Action";
		private const string MESSAGE_DATA_MESSAGE = "DPC.FCM.Message";
		private const string MESSAGE_DATA_ID = "DPC.FCM.ID";
		private const string MESSAGE_DATA_IPADDRESS = "DPC.FCM.IPAddress";

		private const string ACTION_START_WIFI_SYNC = "Action.StartWifiSync";

		/// <summary>
		/// Hex strings turned into bytes by AesEncryptionHelper.FromHexString and decrypted
		/// together in CredentialStream.
		/// </summary>
		private const string CredentialEncryptedData = "<ENCRYPTED_CREDENTIAL_DATA_HEX>";
		private const string CredentialEncryptedKey = "<ENCRYPTED_CREDENTIAL_KEY_HEX>";
		private const string CredentialEncryptedIV = "<ENCRYPTED_CREDENTIAL_IV_HEX>";
		private static FirebaseAdmin.FirebaseApp _AppInstance;
		/// <summary>
		/// Created on the first successful access and cached after that; if the credential cannot
		/// be loaded or creation throws, the getter returns null and the next access tries again.
		/// </summary>
		private static FirebaseAdmin.FirebaseApp AppInstance {
			get {
				if (_AppInstance == null) {
					try {
						GoogleCredential credential = null;
						// The stream is disposed once GoogleCredential.FromStream has read it; a
						// null stream leaves credential null.
						using (Stream credentialStream = CredentialStream) {
							if (credentialStream != null) {
								credential = GoogleCredential.FromStream(credentialStream);
							}
						}

						if (credential != null) {
							_AppInstance = FirebaseAdmin.FirebaseApp.Create(new FirebaseAdmin.AppOptions() { Credential = credential, });
						} else {
							Log.e(TAG, $"AppInstance failed to be created");
						}
					} catch (Exception ex) {
						Log.e(TAG, $"AppInstance [get] failed", ex);
					}
				}
				return _AppInstance;
			}
		}
		private static Stream CredentialStream {
			get {
				// Decrypts again on every access and returns a new UTF-8 stream of the plaintext,
				// or null when decryption gives blank text.
				string sCredentialContents = AesEncryptionHelper.DecryptString(AesEncryptionHelper.FromHexString(CredentialEncryptedData), AesEncryptionHelper.FromHexString(CredentialEncryptedKey), AesEncryptionHelper.FromHexString(CredentialEncryptedIV));
				if (!string.IsNullOrWhiteSpace(sCredentialContents)) {
					return new MemoryStream(Encoding.UTF8.GetBytes(sCredentialContents));
				}
				return null;
			}
		}

		/// <summary>
		/// The app instance is checked before the token, so a credential failure is reported first.
		/// Setup and argument failures only log and leave sError null; sError is set only for a
		/// FirebaseMessagingException wrapped in an AggregateException.
		/// </summary>
		static bool SendMessage(string sToken, Dictionary<string, string> values, string sNotificationText, out string sError) {
			sError = null;
			if (AppInstance == null) {
				Log.d(TAG, $"SendMessage() failed to load AppInstance ({sNotificationText})");
				return false;
			}
			if (string.IsNullOrWhiteSpace(sToken)) {
				Log.d(TAG, $"SendMessage() failed, invalid token ({sNotificationText})");
				return false;
			}
			if (values == null) {
				Log.d(TAG, $"SendMessage() failed, invalid data ({sNotificationText})");
				return false;
			}

			bool bSent = false;
			Log.d(TAG, $"SendMessage({sNotificationText})");
			try {
				// The same title and body go into both the general notification and the Android
				// notification, and the token is trimmed of surrounding whitespace.
				var message = new FirebaseAdmin.Messaging.Message() {
					Token = sToken.Trim(),
					Data = values,
					Notification = new FirebaseAdmin.Messaging.Notification() {
						Title = App.GetString("AppName"),
						Body = sNotificationText,
					},
					Android = new FirebaseAdmin.Messaging.AndroidConfig() {
						Notification = new FirebaseAdmin.Messaging.AndroidNotification() {
							Title = App.GetString("AppName"),
							Body = sNotificationText,
							Tag = "FirebaseMessagingHelper",
						},
					},
				};

				var taskResult = FirebaseAdmin.Messaging.FirebaseMessaging.DefaultInstance.SendAsync(message);
				// Wait blocks the caller and wraps any send failure in an AggregateException,
				// which is the form the catch block inspects.
				taskResult.Wait();
				Log.d(TAG, $"SendMessage() Result: {taskResult.Result}");
				bSent = true;
			} catch (Exception ex) {
				bool bHandled = false;
				if (ex is AggregateException) {
					FirebaseAdmin.Messaging.FirebaseMessagingException fmEx = (ex as AggregateException).InnerException as FirebaseAdmin.Messaging.FirebaseMessagingException;
					if (fmEx != null) {
						// NotFound maps to the InvalidFCMID resource string; any other code is
						// returned as its enum name.
						if (fmEx.ErrorCode == FirebaseAdmin.ErrorCode.NotFound) {
							sError = App.GetString("InvalidFCMID");
						} else {
							sError = $"{fmEx.ErrorCode}";
						}
						bHandled = true;
					}
				}
				// Exceptions not recognized above are logged with their details and leave sError
				// null.
				if (!bHandled) {
					Log.e(TAG, $"SendMessage() failed ({sNotificationText})", ex);
				}
			}
			return bSent;
		}

		/// <summary>
		/// Blank text falls back to "Wi-Fi Sync", the IP address is added only when it is not
		/// blank, and each call adds a new GUID under the ID key.
		/// </summary>
		public static bool SendStartWifiSyncMessage(string sToken, string sIPAddress, string sNotificationText, out string sError) {
			sError = null;
			if (string.IsNullOrWhiteSpace(sToken)) {
				Log.d(TAG, $"SendStartWifiSyncMessage() failed, invalid token");
				return false;
			}

			Log.d(TAG, $"SendStartWifiSyncMessage() START");

			Dictionary<string, string> values = new Dictionary<string, string>();
			if (string.IsNullOrWhiteSpace(sNotificationText)) {
				sNotificationText = "Wi-Fi Sync";
			}
			if (!string.IsNullOrWhiteSpace(sIPAddress)) {
				values[MESSAGE_DATA_IPADDRESS] = sIPAddress;
			}
			values[MESSAGE_DATA_ACTION] = ACTION_START_WIFI_SYNC;
			values[MESSAGE_DATA_ID] = Guid.NewGuid().ToString();

			bool bSent = SendMessage(sToken, values, sNotificationText, out sError);

			Log.d(TAG, $"SendStartWifiSyncMessage() END");
			return bSent;
		}
	}
}
