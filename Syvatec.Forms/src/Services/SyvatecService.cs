/*
 * Holds the app's static session state and makes its server calls: login, user and system info,
 * store operators, mail, boards, service polling and offline table sync. Each request goes through
 * RestService.MakeRequest with a success and an error callback. The callbacks write into a local
 * variable that the method returns once the awaited call ends. A login runs LoginAsync, then
 * DefaultCalls, which chains UserInfoAsync, SystemInfoAsync and WebSocketConnect and then SyncAll.
 * Sync progress lives in Realm SyncObj and SyncPackage records: Syncronize(name, action) creates a
 * package, SyncUpload or SyncDownload marks it busy, and the four-argument Syncronize loops on
 * server responses until it removes the package.
 */
using global::Syvatec.Forms.Models;
using global::Syvatec.Forms.Resources;
using global::Syvatec.Forms.Services.WebSocket;
using global::Syvatec.Forms.Services.WebSocket.Interfaces;
using global::Syvatec.Forms.Services.WebSocket.Objects;
using global::Syvatec.Forms.Services.WebSocket.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Realms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvatec.Forms.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using DynamicObject = global::Syvatec.Forms.Models.DynamicObject;

namespace Syvatec.Forms.Services
{
    /// <summary>
    /// Every member is static, so all callers share one Connection, one RestService, one
    /// WebSocketService and one set of user fields. Setters such as SystemInfo and CurrentUser have
    /// side effects that other methods here rely on.
    /// </summary>
    public static class SyvatecService
    {
        /// <summary>
        /// Sender passed to MessagingCenter.Send for the SyncUI, StorageStatus and IsLogged
        /// messages. As a get-only static object, the same instance is used by every send in this
        /// file.
        /// </summary>
        public static object MessageHub { get; } = new object();
        public static object TempMessageHub { get; } = new object();
        /// <summary>
        /// Prefix put in front of server-reported error messages before they are thrown, passed to
        /// an error callback or shown in an alert. A server message X becomes the text "Syvatec
        /// exception: X".
        /// </summary>
        public const string SyvatecException = "Syvatec exception: ";

        /// <summary>
        /// Read once from the Preferences key DeviceId; only when that key is missing does
        /// GetNewDeviceId create and store a new id. The setter does not write Preferences.
        /// LoginAsync overwrites this value from the local DeviceId setting after saving server
        /// settings, and the value is sent as deviceid on login and sync requests.
        /// </summary>
        public static string DeviceId { get; set; } = Preferences.Get("DeviceId", null) ?? GetNewDeviceId;

        /// <summary>
        /// Each read creates a new uppercase GUID and stores it under DeviceId in Preferences,
        /// replacing any stored id, so it must be read only when no id exists; the initializer
        /// above is its only reader.
        /// </summary>
        private static string GetNewDeviceId
        {
            get
            {
                string _result = System.Guid.NewGuid().ToString().ToUpper();
                Preferences.Set("DeviceId", _result);
                return _result;
            }
        }

        static jsonSysteminfo _systemInfo;
        /// <summary>
        /// Every assignment, null included, calls WebSocketService.Close, so a new SystemInfo tears
        /// down the socket opened with the old one. SystemInfoAsync then opens a new one through
        /// WebSocketConnect when the connection has a store.
        /// </summary>
        public static jsonSysteminfo SystemInfo { 
            get
            {
                return _systemInfo;
            }
            set
            {
                _systemInfo = value;
                WebSocketService.Close();
            }
        }


        /// <summary>
        /// Set by UserInfoAsync from the getuserinfo response and cleared at logout. DefaultCalls,
        /// GetAuthorizationRequest and the socket connection read it.
        /// </summary>
        public static jsonUserinfo UserInfo { get; set; }

        public static string CurrentUser_UserName { get; set; }

        public static string CurrentUser_StoreOperatorId { get; set; }
        public static string CurrentUser_StoreOperator { get; set; }


        private static LocalAccount currentUser;
        /// <summary>
        /// Opt-in switch read by the CurrentUser setter. While it is false, assigning a user does
        /// not start a store operator lookup.
        /// </summary>
        public static bool LoadStoreOperator { get; set; } = false;
        /// <summary>
        /// Setting a user copies its UserName to CurrentUser_UserName; setting null leaves that
        /// name unchanged. When UserInfo is already loaded and LoadStoreOperator is true, the
        /// setter also starts LoadCurrentStoreOperator without awaiting it, so the assignment
        /// returns before the store operator is known.
        /// </summary>
        public static LocalAccount CurrentUser { 
            get 
            { 
                return currentUser; 
            }
            set
            {
                currentUser = value;
                if (currentUser != null)
                {
                    CurrentUser_UserName = currentUser.UserName;
                }
                if (currentUser != null && UserInfo != null)
                {
                    if (LoadStoreOperator)
                    {
                        LoadCurrentStoreOperator();
                    }
                }
            }
        }

        /// <summary>
        /// Loops until a store operator is found or the user logs out; a true value in retry ends
        /// the loop. A successful GetCurrentStoreOperator sets it. On failure, a true answer from
        /// Syvatec.DisplayAlert leaves it false and the call is made again, while a false answer
        /// clears the session and sets it true to stop. Being async void, it cannot be awaited and
        /// its exceptions do not reach the caller.
        /// </summary>
        public static async void LoadCurrentStoreOperator()
        {
            bool retry;
            do
            {
                retry = await SyvatecService.GetCurrentStoreOperator();
                if (!retry)
                {
                    if (!await Syvatec.DisplayAlert(AppResources.InvalidStoreOperatorConfiguration.ToUpper(), AppResources.UnableToContinue, AppResources.TryAgain.ToUpper(), AppResources.Logout.ToUpper()))
                    {
                        // CurrentUser is cleared before UserInfo, and the null value skips the
                        // setter's extra work. Clearing SystemInfo also closes the web socket
                        // through its setter. The IsLogged message and the home page then run on
                        // the main thread.
                        SyvatecService.CurrentUser = null;
                        SyvatecService.UserInfo = null;
                        SyvatecService.SystemInfo = null;

                        Syvatec.InvokeOnMainThread(async () =>
                        {
                            MessagingCenter.Send(SyvatecService.MessageHub, "IsLogged", false);
                            await Syvatec.HomePage.Show();
                        });
                        retry = true;
                    }
                }
            } while (!retry);
        }

        /// <summary>
        /// DeviceName comes from the current Connection. DeviceNo is read from Preferences on every
        /// access and is null until something stores that key.
        /// </summary>
        public static string DeviceName => Connection.DeviceName;
        public static string DeviceNo => Preferences.Get("DeviceNo", null);
        public static Connection Connection { get; set; } = new Connection(true);

        public static event EventHandler Resetted;
        /// <summary>
        /// Calls Connection.Reload first and then raises Resetted with a null sender, so handlers
        /// run after the connection has been reloaded.
        /// </summary>
        public static void Reset()
        {
            Connection.Reload();
            Resetted?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Returns true only when the request completes and the server status code is the string
        /// "200". Any other status shows statusDescription in an alert on the main thread and
        /// returns false; transport errors are only logged and also give false. The email is
        /// URL-escaped, while the environment value is inserted as it is.
        /// </summary>
        public static async Task<bool> ResetPassword(string email)
        {
            bool result = false;
            await RestService.MakeRequest<jsonRootstatus, jsonRootstatus>(Connection, $"/execpasswordreset.vcmd?mail={Uri.EscapeDataString(email)}&environment={Connection.Environment}&reason=Forgot password", null,
                async (success_result) =>
                {
                    if(success_result.root.status.statusCode != "200")
                    {
                        Syvatec.InvokeOnMainThread(async () =>
                        {
                            await Syvatec.DisplayAlert(success_result.root.status.statusDescription);
                            return;
                        });
                        return;
                    }

                    result = true;
                },
                (exception) =>
                {
                    System.Console.WriteLine($"SyvatecService.ResetPassword: Throw Exceptions {exception.Message}");
                });

            return result;
        }

        /// <summary>
        /// Logs in with the given connection or the shared Connection. The result is true when the
        /// server answers with success and the flow below finishes, or, during environment
        /// discovery, whatever the nested LoginAsync returned. reconnected skips the environment
        /// check, the settings and DefaultCalls. reset sends a reset flag and drops stored
        /// preferences. in_setup is passed on to DefaultCalls. Failures are reported through error
        /// and are not thrown.
        /// </summary>
        public static async Task<bool> LoginAsync(Action<Exception> error, Connection connection = null, bool reconnected = false, bool reset = false, bool in_setup = false)
        {
            if (connection == null) connection = Connection;

            // An existing token skips the login request. DefaultCalls reruns the post-login chain,
            // and the method returns true without asking the server whether the token is still
            // valid.
            if (!string.IsNullOrEmpty(connection.AuthToken)) // ** IsAppLogged
            {
                await DefaultCalls(connection);
                return true;
            }

            bool result = false;
            Dictionary<string, string> login;
            // Without a StoreId, only the credentials and the environment are sent. A non-empty
            // AuthToken has already returned above, so the token checks here and in the store
            // branch always pick UserName and Password.
            if (connection.StoreId == null)
            {
                login = new Dictionary<string, string>
                {
                    { "v_username", !string.IsNullOrEmpty(connection.AuthToken) ? string.Empty : connection.UserName },
                    { "v_password", !string.IsNullOrEmpty(connection.AuthToken) ? string.Empty : connection.Password },
                    { "v_keepmeloggedin", "yes" },
                    { "v_environmentname", connection.Environment }
                };

            } else {

                // Stored local settings are sent back to the server only when the shared
                // Connection has an environment equal to this connection's. Each setting found
                // becomes its own one-key object, so two stored settings A and B give
                // [{"A":"a"},{"B":"b"}]. have_deviceid records whether DeviceId was among them.
                JArray pref = new JArray();
                bool have_deviceid = false;
                if (!string.IsNullOrEmpty(Connection.Environment))
                {
                    if (connection?.Environment == Connection.Environment)
                    {
                        foreach (string local_preference in Syvatec.ArrayLocalPreferences)
                        {
                            string check_value = Syvatec.Load_LocalSettings(local_preference);
                            if (check_value != null)
                            {
                                if (local_preference == "DeviceId") have_deviceid = true;

                                pref.Add(new JObject
                                {
                                    { local_preference, check_value }
                                });
                            }
                        }
                    }
                }

                // A reset, or a list whose only entry is DeviceId, is emptied, so settings goes
                // out as [] and request_counter as true. Example: with only DeviceId stored,
                // pref.Count is 1 and have_deviceid is true, so the list empties, and (0 == 0 |
                // false) gives true.
                if (reset || ((pref.Count == 1 && have_deviceid)))
                {
                    pref.Clear();
                }

                // Unlike the credentials, store is taken from the shared Connection, not from the
                // connection argument. deviceref is the uppercased id from IFileSystemService, and
                // request_counter is the lowercase text "true" or "false".
                login = new Dictionary<string, string>
                {
                    { "v_username", !string.IsNullOrEmpty(connection.AuthToken) ? string.Empty : connection.UserName },
                    { "v_password", !string.IsNullOrEmpty(connection.AuthToken) ? string.Empty : connection.Password },
                    { "v_keepmeloggedin", "yes" },
                    { "v_environmentname", connection.Environment },
                    { "devicename", DeviceName },
                    { "store", Connection.StoreId },
                    { "application", Syvatec.Name },
                    { "version", Syvatec.Version },
                    { "deviceid", DeviceId },
                    { "deviceref", DependencyService.Get<IFileSystemService>().GetDeviceId().ToUpper() },
                    { "settings", pref.ToString(Formatting.None) },
                    { "request_counter", (pref.Count == 0 | reset).ToString().ToLower() },
                };

            } // Store != null

            if(reset)
            {
                // Added after either dictionary is built, so the reset flag is also sent for a
                // login without a store.
                login.Add("reset", "true");
            }

            // Posts the form to execlogin. Success data is expected as jsonEnvironment, and the
            // callbacks below set result, which is returned once this await completes.
            await RestService.MakeRequest<jsonRootobject, jsonEnvironment>(connection, $"/execlogin.vcmd", login,

            async (success_result) =>
            {
                // On a failed login the token is cleared. The connection is persisted with Update
                // only when it points at the same host as the shared Connection. The server
                // message reaches the caller through error, with the exception prefix.
                if (!success_result.success)
                {
                    connection.AuthToken = string.Empty;
                    if(connection.SyvatecHost == Connection.SyvatecHost)
                    {
                        connection.Update();
                    }
                    error?.Invoke(new Exception(SyvatecException + success_result?.error?.message));
                    return;
                }

                IRestData success_data = success_result.data;
                // Any other data type skips every check below and goes straight to result = true.
                if (success_data is jsonEnvironment _environment)
                {
                    // An empty Environment means this call was the discovery step. Server settings
                    // are stored only when no DeviceNo setting exists yet. An environment is then
                    // chosen and LoginAsync runs again with it. This callback returns before
                    // result = true, so the nested result is the outcome.
                    if (string.IsNullOrEmpty(connection.Environment))
                    {
                        if (_environment.settings != null && Syvatec.Load_LocalSettings("DeviceNo") == null)
                        {
                            Syvatec.InvokeOnMainThread(() =>
                            {
                                // settings is a JSON array of objects. Every key/value pair of
                                // every object is saved with Save_LocalSettings and the false
                                // argument, and DeviceId is then reloaded from the saved DeviceId
                                // setting.
                                foreach (JToken record in JArray.Parse(_environment.settings))
                                {
                                    foreach (KeyValuePair<string, JToken> setting in record as JObject)
                                    {
                                        Syvatec.Save_LocalSettings(setting.Key, setting.Value.ToString(), false);
                                    }
                                }

                                DeviceId = Syvatec.Load_LocalSettings("DeviceId");
                            });
                        }

                        // Choice order: a server envName is used directly. A null list or an empty
                        // list shows NoEnvironmentsAvailable and leaves result false. A single
                        // entry is used as it is. With several entries, the action sheet or
                        // envName decides.
                        if(!string.IsNullOrEmpty(_environment.envName))
                        {
                            connection.Environment = _environment.envName;
                            result = await LoginAsync(error, connection, false, false, false);
                        } else if(_environment.envList == null)
                        {
                            await Syvatec.DisplayAlert(AppResources.NoEnvironmentsAvailable);
                        }
                        else
                        {
                            switch (_environment.envList.Length)
                            {
                                case 0:
                                    await Syvatec.DisplayAlert(AppResources.NoEnvironmentsAvailable);
                                    break;
                                case 1:
                                    connection.Environment = (success_result.data as jsonEnvironment).envList.First();
                                    result = await LoginAsync(error, connection, false, false, false);
                                    break;
                                default:

                                    connection.Environment = (success_result.data as jsonEnvironment).envName == "***NOTDEFINED***"
                                        ? await Syvatec.DisplayActionSheet(AppResources.SelectEnvironment, (success_result.data as jsonEnvironment).envList)
                                        : (success_result.data as jsonEnvironment).envName;

                                    // The action sheet's cancel is detected by comparing the
                                    // answer to the uppercased Cancel text. It clears Environment
                                    // and leaves result false.
                                    if (connection.Environment == AppResources.Cancel.ToUpper())
                                    {
                                        connection.Environment = string.Empty;
                                    }
                                    else
                                    {
                                        result = await LoginAsync(error, connection, false, false, false);
                                    }
                                    break;
                            }
                        }

                        return;
                    }
                    else
                    {
                        // On a reconnect the callback goes straight to result = true, with no
                        // environment check, no settings and no DefaultCalls.
                        if (!reconnected) // ** after reconnect: don`t need this validation
                        {
                            // A token issued for an environment other than the requested one is
                            // dropped, with the same Update rule as a failed login, and
                            // EnvironmentNotFound is reported.
                            if (connection.Environment != _environment.envName)
                            {
                                connection.AuthToken = string.Empty;
                                if (connection.SyvatecHost == Connection.SyvatecHost)
                                {
                                    connection.Update();
                                }
                                error?.Invoke(new Exception(AppResources.EnvironmentNotFound));
                                return;
                            }

                            if (_environment.settings != null)
                            {
                                Syvatec.InvokeOnMainThread(() =>
                                {
                                    foreach (JToken record in JArray.Parse(_environment.settings))
                                    {
                                        foreach (KeyValuePair<string, JToken> setting in record as JObject)
                                        {
                                            Syvatec.Save_LocalSettings(setting.Key, setting.Value.ToString(), false);
                                        }
                                    }

                                    DeviceId = Syvatec.Load_LocalSettings("DeviceId");
                                });
                            }


                            // When toupgrade is "1" outside setup, Android runs the post-login
                            // chain first and shows an install prompt about two seconds later,
                            // without delaying the return. Other platforms only run DefaultCalls.
                            // Neither path passes in_setup, which is false here anyway.
                            if (!in_setup && _environment.toupgrade == "1")
                            {
                                if (DeviceInfo.Platform == DevicePlatform.Android)
                                {
                                    await DefaultCalls(connection);

                                    Task.Delay(2000).ContinueWith((f) =>
                                    {
                                        Syvatec.InvokeOnMainThread(async () =>
                                        {
                                            // Accepting the prompt sets HomePage.Updating and
                                            // passes the apk location, together with
                                            // IsUpgrade(version), to DownloadAndInstall.
                                            if (await Syvatec.DisplayAlert(string.Format(AppResources.Version_IsAvailable, _environment.version), AppResources.Install))
                                            {
                                                Syvatec.HomePage.Updating = true;

                                                Syvatec.DownloadAndInstall(_environment.apk, IsUpgrade(_environment.version));
                                            }
                                        });
                                    }); // ** 2s
                                }
                                else
                                {
                                    await DefaultCalls(connection);
                                }
                            }
                            else
                            {
                                // The normal path, and the only one that forwards in_setup to
                                // DefaultCalls.
                                await DefaultCalls(connection, in_setup);
                            }

                        } // if ! reconnected
                    } // else not empty 
                } // if jsonEnvironment

                // Reached after DefaultCalls, on a reconnect, or for non-environment data. The
                // discovery and mismatch paths have already returned.
                result = true;
            },
            (exception) =>
            {
                // Request-level exceptions are passed to error, and result stays false.
                error?.Invoke(exception);
            });

            return result;
        }

        /// <summary>
        /// Compares the dot-separated integer parts of Syvatec.Version and server_version from left
        /// to right and returns at the first difference. Examples: 1.2.3 against 1.3.0 stops at 2
        /// &lt; 3 and gives true; 1.4.0 against 1.3.9 gives false. Equal versions, a different
        /// number of parts (1.2 against 1.2.0) and any parse error, a null server_version included,
        /// all give true.
        /// </summary>
        public static bool IsUpgrade(string server_version)
        {
            try
            {
                var installed_version = Syvatec.Version.Split('.').Select(i => Convert.ToInt32(i)).ToList();

                var webservice_version = server_version.Split('.').Select(i => Convert.ToInt32(i)).ToList();

                if (installed_version.Count == webservice_version.Count)
                {
                    for(int i = 0; i < installed_version.Count; i++)
                    {
                        if (installed_version[i] < webservice_version[i])
                        {
                            return true;
                        }
                        else if (installed_version[i] > webservice_version[i])
                        {
                            return false;
                        }
                    }
                } else
                {
                    return true;
                }

            } catch { }

            return true;
        }

        /// <summary>
        /// True whenever the success callback runs, whatever success_result.success holds. The
        /// error callback is empty, so a failed request gives false.
        /// </summary>
        public static async Task<bool> Ping()
        {
            bool result = false;
            await RestService.MakeRequest<jsonRootobject, jsonRootobject>(Connection, "/execservice.vcmd?commands=ping", null,
                async (success_result) =>
                {
                    result = true;
                },
                (exception) =>
                {
                });

            return result;
        }

        /// <summary>
        /// Fetches user info while unlocking the given lock session, stores it in UserInfo and
        /// copies the returned locksession to the connection. The result is SystemInfoAsync's, so
        /// it is true only when both requests succeed and the connection has a store. A failed
        /// answer throws inside the callback and leaves result false; transport errors are only
        /// logged.
        /// </summary>
        static async Task<bool> UserInfoAsync(string locksession, Connection connection = null)
        {
            if (connection == null) connection = Connection;

            bool result = false;
            await RestService.MakeRequest<jsonRootobject, jsonUserinfo>(connection, $"/execservice.vcmd?commands=getuserinfo unlocksession({locksession})", null,
                async (success_result) =>
                {
                    try
                    {
                        if (!success_result.success)
                            throw new Exception(SyvatecException + success_result?.error?.message);

                        UserInfo = success_result.data as jsonUserinfo;
                        UserInfo.CorrectFormat();

                        connection.LockSession = UserInfo.locksession;

                        // Only a connection on the shared host is persisted, the same rule
                        // LoginAsync uses.
                        if(connection.SyvatecHost == Connection.SyvatecHost)
                        {
                            connection.Update();
                        }

                        result = await SystemInfoAsync(connection);
                    }
                    finally
                    {
                        // data is set to null before Dispose, which detaches the object now held
                        // in UserInfo from the response being disposed. The same pattern recurs in
                        // the requests below.
                        success_result.data = null;
                        success_result?.Dispose();
                    }
                },
                (exception) =>
                {
                    System.Console.WriteLine($"SyvatecService.UserInfoAsync: Throw Exceptions {exception.Message}");
                });

            return result;
        }

        /// <summary>
        /// Stores system info and, only when the connection has a StoreId, reconnects the web
        /// socket and returns true. Without a store it returns false even on success. A failed
        /// answer is shown in an alert and returns false.
        /// </summary>
        public static async Task<bool> SystemInfoAsync(Connection connection = null)
        {
            if (connection == null) connection = Connection;

            bool result = false;
            await RestService.MakeRequest<jsonRootobject, jsonSysteminfo>(connection, "/execservice.vcmd?commands=getsysteminfo", null,
                async (success_result) =>
                {
                    try
                    {
                        if (!success_result.success)
                        {
                            Syvatec.InvokeOnMainThread(async () =>
                            {
                                await Syvatec.DisplayAlert(SyvatecException + success_result?.error?.message);
                            });
                            return;
                        }

                        // Assigning SystemInfo closes the current socket through the setter before
                        // WebSocketConnect opens a new one.
                        SystemInfo = success_result.data as jsonSysteminfo;

                        if (connection.StoreId != null)
                        {
                            await WebSocketConnect();

                            result = true;
                        }
                    }
                    finally
                    {
                        success_result.data = null;
                        success_result?.Dispose();
                    }
                },
                (exception) =>
                {
                    System.Console.WriteLine($"SyvatecService.SystemInfoAsync: Throw Exceptions {exception.Message}");
                });

            return result;
        }


        /// <summary>
        /// Asks the server for the current store operator of the shared store. On success the
        /// operator is merged into CurrentUser on the main thread, its Id and Code are copied to
        /// the two CurrentUser_StoreOperator fields, and true is returned. The error callback
        /// rethrows, and an error that reaches the catch below is logged, shown and gives false.
        /// LoadCurrentStoreOperator uses that false to offer a retry.
        /// </summary>
        public static async Task<bool> GetCurrentStoreOperator()
        {
            bool result = false;
            try
            {
                await RestService.MakeRequest<jsonRootobject, jsonGetstoreoperator>(Connection, $"/execservice.vcmd?commands=POSible_GetCurrentStoreOperator store({Connection.StoreId})", null,
                    async (success_result) =>
                    {
                        try
                        {
                            if (!success_result.success)
                            {
                                return;
                            }

                            var store_operator = success_result.data as jsonGetstoreoperator;
                            Syvatec.InvokeOnMainThread(() =>
                            {
                                SyvatecService.CurrentUser?.AddOrUpdate_StoreOperator(store_operator);

                                CurrentUser_StoreOperatorId = SyvatecService.CurrentUser?.StoreOperator?.Id;
                                CurrentUser_StoreOperator = SyvatecService.CurrentUser?.StoreOperator?.Code;
                            });

                            result = true;
                        }
                        finally
                        {
                            success_result.data = null;
                            success_result?.Dispose();
                        }
                    },
                    (exception) =>
                    {
                        throw exception;
                    });
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"SyvatecService.GetCurrentStoreOperator: Throw Exceptions {ex.Message}");
                await Syvatec.DisplayAlert(ex.Message);
            }

            return result;
        }


        /// <summary>
        /// Checks supervisor credentials against the shared store. Returns the operator record, or
        /// null when the server refuses or an exception is caught and shown. The username and
        /// password are URL-escaped into the command text.
        /// </summary>
        public static async Task<jsonGetstoreoperator> ValidateStoreOperator(string username, string password)
        {
            jsonGetstoreoperator result = null;
            try
            {
                await RestService.MakeRequest<jsonRootobject, jsonGetstoreoperator>(Connection, $"/execservice.vcmd?commands=POSible_ValidateStoreOperator store({Connection.StoreId}) username({Uri.EscapeDataString(username)}) password({Uri.EscapeDataString(password)})", null,
                    async (success_result) =>
                    {
                        try
                        {
                            if (!success_result.success)
                            {
                                return;
                            }

                            result = success_result.data as jsonGetstoreoperator;
                        }
                        finally
                        {
                            success_result.data = null;
                            success_result?.Dispose();
                        }
                    },
                    (exception) =>
                    {
                        throw exception;
                    });
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"SyvatecService.GetStoreOperator: Throw Exceptions {ex.Message}");
                await Syvatec.DisplayAlert(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// The last supervisor found or created by GetAuthorizationRequest; it stays set after the
        /// call returns.
        /// </summary>
        public static SupervisorAccount AuthOperator { get; set; }
        /// <summary>
        /// Decides whether a supervisor may perform role. Offline, meaning IsConnected is not
        /// Syvatec, only a stored SupervisorAccount with the same environment, user name and
        /// password hash counts. Online, the server checks the credentials and the local account is
        /// created or refreshed. Known roles map to a StoreOperator flag, which gives false when no
        /// operator is attached. Any other role string returns true once the account is valid.
        /// </summary>
        public static async Task<bool> GetAuthorizationRequest(string username, string password, string role)
        {
            // Accounts are matched on this hash code of the password, the same value written as
            // PasswordHash when an account is created below.
            int password_hash = password.GetHashCode();
            return await Syvatec.RealmDB<Task<bool>>(async realm =>
            {
                AuthOperator = realm.All<SupervisorAccount>().Where(i => i.Environment == Connection.Environment && i.UserName == username && i.PasswordHash == password_hash)
                    .FirstOrDefault();
                if (Syvatec.IsConnected != Syvatec.NetworkAccessEnum.Syvatec)
                {
                    if (AuthOperator != null)
                    {
                        switch(role)
                        {
                            case "allowdiscounts": return AuthOperator.StoreOperator?.AllowDiscounts ?? false;
                            case "allowpriceoverride": return AuthOperator.StoreOperator?.AllowPriceOverride ?? false;
                            case "allowoverrideproductserials": return AuthOperator.StoreOperator?.AllowOverrideProductSerials ?? false;
                            case "allowvoidreceipts": return AuthOperator.StoreOperator?.AllowVoidReceipts ?? false;
                            case "allowreturns": return AuthOperator.StoreOperator?.AllowReturns ?? false;
                            case "allowrefunds": return AuthOperator.StoreOperator?.AllowRefunds ?? false;
                            // For maxdiscountpercentage the answer is true whenever an operator is
                            // attached; no flag is read.
                            case "maxdiscountpercentage": return AuthOperator.StoreOperator != null;
                            case "allowposinitialconfig": return AuthOperator.StoreOperator?.AllowPOSInitialConfig ?? false;
                            case "allowdailyclosebatch": return AuthOperator.StoreOperator?.AllowDailyCloseBatch ?? false;
                        }

                        return true;
                    }

                    return false;
                }

                var response = await ValidateStoreOperator(username, password);
                if (response == null)
                {
                    return false;
                }

                // A new local account takes its environment from UserInfo.environmentname, while
                // the offline lookup above filters by Connection.Environment. The account is found
                // offline later only when both hold the same value.
                if (AuthOperator == null)
                {
                    AuthOperator = new SupervisorAccount()
                    {
                        UserName = username,
                        PasswordHash = password_hash,
                        Environment = SyvatecService.UserInfo.environmentname,
                    };
                    realm.Write(() =>
                    {
                        realm.Add(AuthOperator);
                    });
                }

                AuthOperator.AddOrUpdate_StoreOperator(response);

                switch(role)
                {
                    case "allowdiscounts": return AuthOperator.StoreOperator?.AllowDiscounts ?? false;
                    case "allowpriceoverride": return AuthOperator.StoreOperator?.AllowPriceOverride ?? false;
                    case "allowoverrideproductserials": return AuthOperator.StoreOperator?.AllowOverrideProductSerials ?? false;
                    case "allowvoidreceipts": return AuthOperator.StoreOperator?.AllowVoidReceipts ?? false;
                    case "allowreturns": return AuthOperator.StoreOperator?.AllowReturns ?? false;
                    case "allowrefunds": return AuthOperator.StoreOperator?.AllowRefunds ?? false;
                    case "maxdiscountpercentage": return AuthOperator.StoreOperator != null;
                    case "allowposinitialconfig": return AuthOperator.StoreOperator?.AllowPOSInitialConfig ?? false;
                    case "allowdailyclosebatch": return AuthOperator.StoreOperator?.AllowDailyCloseBatch ?? false;
                }

                return true;
            });
        }


        public static IWebSocketService WebSocketService { get; } = new global::Syvatec.Forms.Services.WebSocket.Services.WebSocketService();

        /// <summary>
        /// A socket that is not Disconnected is closed first, and the close is awaited. Connect
        /// then runs on the main thread with the UserInfo and SystemInfo current at that moment.
        /// </summary>
        public static async Task WebSocketConnect()
        {
            if (WebSocketService.State != global::Syvatec.Forms.Services.WebSocket.Services.WebSocketService.WebSocketConnectionState.Disconnected)
            {
                await WebSocketService.Close();
            }

            Syvatec.InvokeOnMainThread(async () =>
            {
                await WebSocketService.Connect(UserInfo, SystemInfo);
            });
        }

        /// <summary>
        /// Connects again with the stored info on the calling thread, without closing first. Being
        /// async void, the caller cannot await it.
        /// </summary>
        public static async void WebSocketReconnect()
        {
            await WebSocketService.Connect(UserInfo, SystemInfo);
        }


        public static RestService RestService { get; } = new RestService();


        /// <summary>
        /// Clears sync state left over from an earlier session; DefaultCalls runs it before the
        /// post-login chain. For each SyncObj, a leftover package is removed and its SyncData
        /// detached, so SyncTaskQueue.LinkPendingChanges can attach the rows to a new package, and
        /// the table becomes WithError. A table still Waiting or Updating without a package goes
        /// back to NeverUpdate or Updated, decided by LastSyncDate. Returns true when any table was
        /// not NeverUpdate before these changes.
        /// </summary>
        public static bool ResetSyncObj()
        {
            bool result = false;
            Syvatec.RealmDB(realm =>
            {
                realm.Write(() =>
                {
                    foreach (SyncObj syncObj in realm.All<SyncObj>())
                    {
                        // Checked before any change, so a table reset from Waiting to NeverUpdate
                        // below still counts.
                        if (syncObj.Status != SyncStatusEnum.NeverUpdate)
                        {
                            result = true;
                        }

                        if (syncObj.Package != null)
                        {
                            var package = syncObj.Package;

                            foreach (var data in syncObj.Package.SyncDatas)
                            {
                                data.Package = null;
                                realm.Add(data, true);
                            }

                            // WithError is set before the Waiting/Updating check, so a table that
                            // had a package keeps WithError instead of going back to an idle
                            // state.
                            syncObj.Status = SyncStatusEnum.WithError;
                            realm.Add(syncObj, true);
                            realm.Remove(package);
                        }

                        if (syncObj.Status == SyncStatusEnum.Waiting || syncObj.Status == SyncStatusEnum.Updating)
                        {
                            // Example: a Waiting table whose LastSyncDate equals
                            // DateTimeOffset.MinValue has never finished a sync and becomes
                            // NeverUpdate; a table with any later date becomes Updated.
                            if (syncObj.LastSyncDate == DateTimeOffset.MinValue)
                            {
                                syncObj.Status = SyncStatusEnum.NeverUpdate;
                            }
                            else
                            {
                                syncObj.Status = SyncStatusEnum.Updated;
                            }
                            realm.Add(syncObj, true);
                        }
                    }
                });
            });

            return result;
        } // ResetSyncObj


        /// <summary>
        /// Queues every table for sync, lowest Priority first with Name as tie-break, using the
        /// Default action. The work is scheduled about one second later and not awaited, so the
        /// method returns at once. SyncTaskQueue runs tasks one at a time in the order added and
        /// skips a table already waiting, so this order becomes the sync order and a second call
        /// adds no duplicates. A StorageStatus message follows the queueing.
        /// </summary>
        public static async Task SyncAll()
        {
            Task.Delay(1000).ContinueWith(f =>
            {
                Syvatec.RealmDB(realm =>
                {
                    foreach (SyncObj syncObj in realm.All<SyncObj>().OrderBy(i => i.Priority).ThenBy(i => i.Name).ToList())
                    {
                        Syvatec.SyncQueue.AddTask(new WorkTask(realm, syncObj, DateTime.UtcNow, WorkTaskEnum.Default));
                    }
                });

                Syvatec.InvokeOnMainThread(() =>
                {
                    MessagingCenter.Send(SyvatecService.MessageHub, "StorageStatus", Syvatec.GetStorageStatus());
                });
            });
        } // SyncAll


        /// <summary>
        /// Post-login chain, run only for a connection with a StoreId. The steps are ResetSyncObj,
        /// a background lookup of the store description, the AfterLogged hooks, UserInfoAsync
        /// (which continues into SystemInfoAsync and the web socket), in setup the local account
        /// save and shell start, the AfterLoading hooks and, outside SettingsMode, SyncAll. An
        /// exception in any awaited step is logged and skips the rest of the chain.
        /// </summary>
        public static async Task DefaultCalls(Connection connection, bool in_setup = false)
        {
            if(connection.StoreId != null)
            {
                ResetSyncObj();

                // && binds before ||, so the lookup runs when the description is empty, or when it
                // has 36 characters with four hyphens, the shape
                // xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx. The description found for StoreId then
                // replaces it.
                if (string.IsNullOrEmpty(connection.StoreDescription) || connection.StoreDescription.Length == 36 && connection.StoreDescription.Count(i => i == '-') == 4)
                {
                    _ = Task.Run(async () =>
                    {
                        var result = await SyvatecService.GetLocalStore(connection);
                        // The store whose id matches StoreId supplies the description. No match,
                        // or a null list, stores null, so the lookup runs again on the next
                        // DefaultCalls.
                        connection.StoreDescription = result?.FirstOrDefault(i => i["id"].ToString() == connection.StoreId)?["description"].ToString();
                    });
                }

                try
                {
                    // Hooks run through ForEachAsync with MaxDegreeOfParallelism 2 and
                    // FailImmediately false. The call is awaited, so UserInfoAsync starts only
                    // after it ends.
                    await Syvatec.AfterLogged.ForEachAsync(async i => await i(), new AsyncParallelOptions() { FailImmediately = false, MaxDegreeOfParallelism = 2 });

                    await UserInfoAsync(connection.LockSession, connection);

                    if (in_setup)
                    {
                        await Syvatec.InvokeOnMainThreadAsync(async () =>
                        {
                            string avatar = null;
                            string userAvatar = SyvatecService.UserInfo?.Avatar;
                            if (!string.IsNullOrEmpty(userAvatar))
                            {
                                // The avatar URL uses the shared Connection's host, https or http
                                // according to IsSecure, and the auth token as the Authorization
                                // query value. The downloaded file path is saved with the account.
                                string imagePath = await Syvatec.DownloadImage(
                                    new Uri(Connection.IsSecure ? $"https://{Connection.SyvatecHost}{userAvatar}?Authorization={Connection.AuthToken}" : $"http://{Connection.SyvatecHost}{userAvatar}?Authorization={Connection.AuthToken}"), 
                                    SyvatecService.UserInfo.userid);
                                avatar = imagePath;
                            }

                            Syvatec.RealmDB(realm =>
                            {
                                // The account for this user id is updated, or created when
                                // missing, with the password stored encrypted and as its hash
                                // code. Creating a new account also clears the
                                // BiometricAuthenticate setting.
                                LocalAccount user = realm.All<LocalAccount>().Where(i => i.UserId == UserInfo.userid).FirstOrDefault();
                                if (user != null)
                                {
                                    realm.Write(() =>
                                    {
                                        user.UserId = UserInfo.userid;
                                        user.UserCode = UserInfo.usercode;
                                        user.UserName = UserInfo.username;
                                        user.Environment = UserInfo.environmentname;
                                        user.LastLogin = DateTime.Now;
                                        user.Password = Connection.Password?.Encrypt();
                                        user.PasswordHash = Connection.Password?.GetHashCode() ?? 0;
                                        user.Avatar = avatar;
                                        realm.Add(user, true);
                                    });
                                }
                                else
                                {
                                    realm.Write(() =>
                                    {
                                        realm.Add(new LocalAccount()
                                        {
                                            UserId = UserInfo.userid,
                                            UserCode = UserInfo.usercode,
                                            UserName = UserInfo.username,
                                            Environment = UserInfo.environmentname,
                                            LastLogin = DateTime.Now,
                                            Password = Connection.Password?.Encrypt(),
                                            PasswordHash = Connection.Password?.GetHashCode() ?? 0,
                                            Avatar = avatar
                                        });
                                    });

                                    Syvatec.Save_LocalSettings("BiometricAuthenticate", null); // ** clear if there is any setting file from last user
                                }

                                // Assigning CurrentUser runs its setter, which can start the store
                                // operator lookup now that UserInfo is set.
                                CurrentUser = realm.All<LocalAccount>().Where(i => i.UserId == UserInfo.userid).FirstOrDefault();
                                CurrentUser.Password = Connection.Password?.Encrypt();
                            });

                            // StartShell runs only after the account is saved and CurrentUser is
                            // set, followed by a 50 ms delay.
                            Syvatec.App.StartShell();

                            await Task.Delay(50);
                        });
                    }
                    
                    // The AfterLoading hooks use the same options, and SyncAll is skipped in
                    // SettingsMode.
                    await Syvatec.AfterLoading.ForEachAsync(async i => await i(), new AsyncParallelOptions() { FailImmediately = false, MaxDegreeOfParallelism = 2 });

                    if (!Syvatec.SettingsMode)
                    {
                        await SyncAll();
                    }
                }
                catch (Exception exc)
                {
                    System.Console.WriteLine($"SyvatecService.DefaultCalls: Throw Exceptions {exc.Message}");
                }
            }
        }

        /// <summary>
        /// Lists stores marked UseOffline, and falls back to the unfiltered search when that
        /// returns none. records is set to null on the response after its array is taken. Errors, a
        /// failed answer thrown from the callback included, are logged, shown in an alert and give
        /// null.
        /// </summary>
        public static async Task<DynamicObject[]> GetLocalStore(Connection connection)
        {
            DynamicObject[] result = null;
            try
            {
                await RestService.MakeRequest<jsonRootobject, jsonProcessView>(connection, "/execservice.vcmd?commands=incrementalsearch%20class(kStore)%20limit(0)%20additionaldisplayfields(address.country.code)%20searchproperty(description)%20searchmode(sw)%20filter(field(UseOffline)%20eq(1))", null,
                    async (success_result) =>
                    {
                        if (!success_result.success)
                            throw new Exception(SyvatecException + success_result?.error?.message);

                        result = (success_result.data as jsonProcessView).records;

                        if ((result?.Count() ?? 0) == 0)
                        {
                            result = await GetLocalStoreWithoutUseOffline(connection);
                        }

                        (success_result.data as jsonProcessView).records = null;
                    },
                    (exception) =>
                    {
                        throw exception;
                    });
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"SyvatecService.GetLocalStore: Throw Exceptions {ex.Message}");
                await Syvatec.DisplayAlert(ex.Message);
            }

            return result;
        }
        /// <summary>
        /// The same store search without the UseOffline filter, used as GetLocalStore's fallback.
        /// </summary>
        public static async Task<DynamicObject[]> GetLocalStoreWithoutUseOffline(Connection connection)
        {
            DynamicObject[] result = null;
            try
            {
                await RestService.MakeRequest<jsonRootobject, jsonProcessView>(connection, "/execservice.vcmd?commands=incrementalsearch%20class(kStore)%20limit(0)%20additionaldisplayfields(address.country.code)%20searchproperty(description)%20searchmode(sw)", null,
                    async (success_result) =>
                    {
                        if (!success_result.success)
                            throw new Exception(SyvatecException + success_result?.error?.message);

                        result = (success_result.data as jsonProcessView).records;

                        (success_result.data as jsonProcessView).records = null;
                    },
                    (exception) =>
                    {
                        throw exception;
                    });
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"SyvatecService.GetLocalStore: Throw Exceptions {ex.Message}");
                await Syvatec.DisplayAlert(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Restarts the session from the stored connection. Without a StoreId it returns false
        /// without contacting the server. The token is cleared first so that LoginAsync sends a
        /// full login instead of taking the token shortcut. Errors passed to the callback are shown
        /// in an alert on the main thread.
        /// </summary>
        public static async Task<bool> Start()
        {
            Connection.Reload();
            if (string.IsNullOrEmpty(Connection.StoreId))
            {
                return false;
            }

            bool result = false;

            Connection.AuthToken = null;

            try
            {
                result = await LoginAsync(
                    (exception) =>
                    {
                        Syvatec.InvokeOnMainThread(async () =>
                        {
                            await Syvatec.DisplayAlert(exception.Message);
                        });
                    }, reconnected: false, in_setup: false);

            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"SyvatecService.Start: Throw Exceptions {ex.Message}");
                await Syvatec.DisplayAlert(ex.Message);
            }

            return result;
        }


        /// <summary>
        /// Only tests that the UseOffline store search succeeds. The records are discarded, and the
        /// result is just true or false.
        /// </summary>
        public static async Task<bool> GetStore(Connection connection)
        {
            bool result = false;
            try
            {
                await RestService.MakeRequest<jsonRootobject, jsonProcessView>(connection, "/execservice.vcmd?commands=incrementalsearch%20class(kStore)%20limit(0)%20additionaldisplayfields(address.country.code)%20searchproperty(description)%20searchmode(sw)%20filter(field(UseOffline)%20eq(1))", null,
                async (success_result) =>
                {
                    if (!success_result.success)
                        throw new Exception(SyvatecException + success_result?.error?.message);

                    (success_result.data as jsonProcessView).records = null;

                    result = true;
                },
                (exception) =>
                {
                    throw exception;
                });

            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"SyvatecService.GetStore: Throw Exceptions {ex.Message}");
                result = false;
                await Syvatec.DisplayAlert(ex.Message);
            }

            return result;
        }



        /// <summary>
        /// Collects pending service messages. Services without CustomPolling share one request
        /// whose body lists each service id with its attributes. Services with CustomPolling are
        /// then polled one after another. Returns null when no message was gathered; otherwise it
        /// returns all messages, those from the shared request first.
        /// </summary>
        public static async Task<jsonWsMessage[]> ServicePolling()
        {
            List<jsonWsMessage> result = new List<jsonWsMessage>();
            string url = $"/execservice.vcmd?commands=OmniCommerce_ServicePolling";
            JArray services = new JArray();
            foreach (WebSocketRegisterClass service in WebSocketService.Services.Values.Where(i => i.CustomPolling == null))
            {
                // Example: a service with Id S and attributes k → [v1, v2] adds
                // {"S":{"k":["v1","v2"]}} to services, and the body becomes {"services":[...]}.
                Dictionary<string, string[]> attributes = new Dictionary<string, string[]>();
                foreach (var attr in service.Attributes) attributes.Add(attr.Key, attr.Value);
                
                services.Add(new JObject {
                    { service.Id, JObject.FromObject(attributes) } // ** 2021-12-22 return JObject to Json with expected format
                });
            }

            // No shared request is sent when every service has its own CustomPolling.
            if(services.Count > 0)
            {
                JObject _request = new JObject { { "services", services } };
                await RestService.MakeRequest<jsonRootobject, jsonMessagepolling>(Connection, url, null,
                    async (success_result) =>
                    {
                        try
                        {
                            if (!success_result.success)
                            {
                                Syvatec.InvokeOnMainThread(async () =>
                                {
                                    // A failed answer without an error object shows no alert and
                                    // adds no messages.
                                    if (success_result.error != null)
                                    {
                                        await Syvatec.DisplayAlert(SyvatecException + success_result?.error?.message);
                                    }
                                });

                                return;
                            }

                            // Messages from the shared response go into the list before any custom
                            // poller's.
                            result.AddRange((success_result.data as jsonMessagepolling).messages);
                        }
                        finally
                        {
                            success_result.data = null;
                            success_result?.Dispose();
                        }
                    },
                    (exception) =>
                    {
                        System.Console.WriteLine($"SyvatecService.ServicePolling: Throw Exceptions {exception.Message}");
                    }, _request.ToString());
            }

            foreach(WebSocketRegisterClass request_service in WebSocketService.Services.Values.Where(i => i.CustomPolling != null))
            {
                // Custom pollers are awaited one at a time; a null answer adds nothing.
                var polling = await request_service.CustomPolling();
                if(polling != null)
                {
                    result.AddRange(polling);
                }
            }

            // An empty result is returned as null, not as an empty array.
            return result.Count == 0 ? null : result.ToArray();
        }

        /// <summary>
        /// Reads the attributes of one service for a user; service_name and user are inserted
        /// without escaping. Returns null on a failed answer or a logged error.
        /// </summary>
        public static async Task<jsonServiceAttributes> GetServiceAttributes(string service_name, string user)
        {
            jsonServiceAttributes result = null;
            string command_format = "/execservice.vcmd?commands=OmniCommerce_GetServiceAttributes service_name({0}) user({1})";
            await RestService.MakeRequest<jsonRootobject, jsonServiceAttributes>(Connection, string.Format(command_format, service_name, user), null,
                async (success_result) =>
                {
                    try
                    {
                        if(!success_result.success)
                        {
                            return;
                        }

                        result = success_result.data as jsonServiceAttributes;
                    }
                    finally
                    {
                        success_result.data = null;
                        success_result?.Dispose();
                    }
                },
                (exception) =>
                {
                    System.Console.WriteLine($"SyvatecService.GetServiceAttributes: Throw Exceptions {exception.Message}");
                });

            return result;
        }

        /// <summary>
        /// A gate that starts open. SyncUpload waits on it, closes it, and reopens it in its outer
        /// finally, so uploads of different tables run one after another. WaitOne blocks the
        /// calling thread while another upload is running.
        /// </summary>
        static ManualResetEvent uploadReset = new ManualResetEvent(true);
        /// <summary>
        /// Uploads a table's package of local changes in pages and then closes the package. It
        /// marks the package busy and reads PackageSize. Then it repeatedly takes the next page,
        /// marks those rows Uploading, sends their keys through Syncronize with Upload true, and
        /// advances Page after each accepted page. At the end every row is marked Uploaded and the
        /// package is removed. A missing package or a rejected page throws. For a OneWay table
        /// whose first page is empty, it goes on to a download.
        /// </summary>
        public static async Task<bool> SyncUpload(string name)
        {
            uploadReset.WaitOne();
            uploadReset.Reset();
            try
            {
                int packageSize = 0;
                jsonServersyncdata request = null;
                SyncTypeEnum mode = SyncTypeEnum.OneWay;

                Syvatec.RealmDB((realm) =>
                {
                    var syncObj = realm.Find<SyncObj>(name);

                    if (syncObj != null)
                    {
                        mode = syncObj.Mode;
                    }

                    var package = syncObj?.Package;
                    if (package != null)
                    {
                        // The busy flag is written before any page is read, so a Syncronize(name,
                        // action) call for this table in the meantime returns false.
                        realm.Write(() => {
                            package.IsBusy = true;
                            package.ErrorMessage = null;
                        });
                        realm.Refresh();
                        packageSize = package.PackageSize;
                    } else
                    {
                        // -1 marks a missing package; a real PackageSize is read only after the
                        // busy flag is written.
                        packageSize = -1;
                    }
                });

                if (packageSize == -1)
                {
                    System.Console.WriteLine("SyvatecService.SyncUpload: Package is null");

                    throw new Exception("Package is null");
                }
                else
                {
                    try
                    {
                        DateTimeOffset SyncDate = DateTimeOffset.UtcNow;
                        // One timestamp, truncated in 10 ms steps, is used for every page and
                        // becomes LastSyncDate at the end.
                        SyncDate = SyncDate.Truncate(TimeSpan.FromMilliseconds(10));

                        List<TempData> upload_data = new List<TempData>();
                        bool call_download = false;
                        bool result = true;
                        bool skip;
                        do
                        {
                            skip = false;
                            upload_data.Clear();

                            if (!skip)
                            {
                                Syvatec.RealmDB((realm) =>
                                {
                                    var package = realm.Find<SyncObj>(name)?.Package;
                                    realm.Write(() =>
                                    {
                                        // The slice comes from Page and PackageSize: with size 100
                                        // and Page 2, the call gets 200 and 100. Page is stored in
                                        // Realm, so each pass reads the slice after the last
                                        // accepted one.
                                        foreach (var data in package.SyncDatas.ToList().Paginate((package.Page * packageSize), packageSize))
                                        {
                                            data.Uploading = true;

                                            // Each changed row is sent only as its identifiers,
                                            // its parent, its modify date and its Deleted flag.
                                            upload_data.Add(new TempData()
                                            {
                                                Name = data.ClassName,
                                                Id = data.Id,
                                                ParentId = data.ParentId,
                                                ModifyDate = data.ModifyDate,
                                                Deleted = data.Deleted
                                            });
                                        }
                                    });
                                    realm.Refresh();
                                    if (upload_data.Count > 0)
                                    {
                                        request = new jsonServersyncdata(package.Parent, upload_data);
                                    }
                                });
                            }

                            if (upload_data.Count > 0)
                            {
                                // Null fields are left out and dates are written in UTC with
                                // milliseconds. A false result aborts the upload with an
                                // exception.
                                if (!await SyvatecService.Syncronize(name, SyncDate, JsonConvert.SerializeObject(request, new JsonSerializerSettings()
                                {
                                    NullValueHandling = NullValueHandling.Ignore,
                                    Converters = new List<JsonConverter>() { new Newtonsoft.Json.Converters.IsoDateTimeConverter() { DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff'Z'" } }
                                }), true))
                                {
                                    throw new Exception();
                                }
                                else
                                {
                                    
                                    Syvatec.RealmDB((realm) =>
                                    {
                                        var package = realm.Find<SyncObj>(name)?.Package;
                                        if (package != null)
                                        {
                                            // Page advances only after the server has accepted the
                                            // page.
                                            realm.Write(() =>
                                            {
                                                package.Page++;
                                            });

                                            realm.Refresh();
                                        }
                                    });
                                }
                            }
                            else
                            {
                                // ** everything is uploaded but is necessary to call download the last row_version from webservice
                                if(result && mode == SyncTypeEnum.OneWay && !Syvatec.SettingsMode)
                                {
                                    // result is true only during the first pass, so this fires
                                    // only when the package had nothing to upload at all. An empty
                                    // pass that follows full pages does not trigger it.
                                    call_download = true; // ** 2021-12-01
                                }
                                // Loop example: PackageSize 100 with 250 rows sends pages of 100,
                                // 100 and 50 and stops on the short page. Exactly 200 rows sends
                                // two pages, and then an empty pass sets skip.
                                skip = true;
                            }

                            // Cleared after each pass, which limits the download trigger above to
                            // the first pass.
                            result = false;
                        } while (upload_data.Count == packageSize && !skip);


                        // Closing step: each row of the package is marked Uploaded and detached,
                        // the table gets SyncDate and the status Updated, and the package is
                        // removed, which also drops its busy flag.
                        Syvatec.RealmDB((realm) =>
                        {
                            var sync_obj = realm.Find<SyncObj>(name);
                            var package = sync_obj?.Package;
                            if (package != null)
                            {
                                realm.Write(() =>
                                {
                                    foreach (SyncData data in package.SyncDatas)
                                    {
                                        data.Uploaded = true;
                                        data.Uploading = false;
                                        data.Package = null;

                                        realm.Add(data, true);
                                    }

                                    sync_obj.LastSyncDate = SyncDate;
                                    sync_obj.Status = SyncStatusEnum.Updated;
                                    sync_obj.Package = null;

                                    realm.Add(sync_obj, true);
                                    realm.Remove(package);
                                });

                                realm.Refresh();
                            }
                        });


                        if (call_download)
                        {
                            // The closing step removed the package, so a new one is created before
                            // SyncDownload, which needs the table to have one.
                            Syvatec.RealmDB((realm) =>
                            {
                                var SyncObj = realm.Find<SyncObj>(name);
                                if (SyncObj.Package == null)
                                {
                                    var package = new SyncPackage() { Id = Guid.NewGuid().ToString(), Parent = SyncObj };
                                    realm.Write(() =>
                                    {
                                        realm.Add(package);
                                        SyncObj.Package = package;
                                    });
                                }
                            });

                            // The download's result becomes the upload's result.
                            return await SyncDownload(name);
                        }

                        return true;
                    }
                    catch (Exception exc)
                    {
                        System.Console.WriteLine($"SyvatecService.SyncUpload: Throw Exceptions {exc.Message}");
                        throw exc;
                    }
                    finally
                    {
                        request?.Dispose();
                    }
                }
            } finally
            {
                // Reopens the gate on every exit, the thrown errors above included.
                uploadReset.Set();
            }
        }

        /// <summary>
        /// Marks the table's package busy, builds a request from its parent SyncObj and runs the
        /// download loop of Syncronize. The table must already have a package; Syncronize(name,
        /// action) and SyncUpload create one before calling.
        /// </summary>
        public static async Task<bool> SyncDownload(string name)
        {
            jsonServersyncdata request = null;

            Syvatec.RealmDB((realm) =>
            {
                var package = realm.Find<SyncObj>(name)?.Package;
                realm.Write(() =>
                {
                    package.IsBusy = true;
                    package.ErrorMessage = null;
                });
                realm.Refresh();
                // The request carries the parent SyncObj and is serialized below with null fields
                // left out.
                request = new jsonServersyncdata(package.Parent);
            });

            try
            {
                DateTimeOffset SyncDate = DateTimeOffset.UtcNow;
                SyncDate = SyncDate.Truncate(TimeSpan.FromMilliseconds(10));
                return await SyvatecService.Syncronize(name, SyncDate, JsonConvert.SerializeObject(request, new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Converters = new List<JsonConverter>() { new Newtonsoft.Json.Converters.IsoDateTimeConverter() { DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff'Z'" } }
                }));
            }
            catch (Exception exc)
            {
                System.Console.WriteLine($"SyvatecService.SyncDownload: Throw Exceptions {exc.Message}");
                throw exc;
            }
            finally
            {
                request?.Dispose();
            }
        }

        /// <summary>
        /// Entry point used by SyncTaskQueue for one table. It gives the table a package when it
        /// has none. An existing package that is busy makes it return false at once, which makes
        /// SyncTaskQueue reset the table's status. Otherwise Mode picks the direction: OneWay
        /// downloads, OneWayToServer uploads, and TwoWay downloads only for WorkTaskEnum.Download
        /// and uploads for any other action. Any other Mode returns false. Exceptions are logged
        /// and rethrown.
        /// </summary>
        public static async Task<bool> Syncronize(string name, WorkTaskEnum TaskAction)
        {
            try
            {
                bool isBusy = false;
                SyncTypeEnum mode = SyncTypeEnum.OneWay;

                Syvatec.RealmDB((realm) =>
                {
                    var SyncObj = realm.Find<SyncObj>(name);
                    // The table must exist in Realm; its Mode is read before anything else.
                    mode = SyncObj.Mode;
                    if (SyncObj.Package == null)
                    {
                        var package = new SyncPackage() { Id = Guid.NewGuid().ToString(), Parent = SyncObj };
                        realm.Write(() =>
                        {
                            realm.Add(package);
                            SyncObj.Package = package;
                        });
                    }
                    else
                    {
                        isBusy = SyncObj.Package.IsBusy;
                    }
                });

                if (isBusy)
                {
                    return false;
                }
                else
                {
                    switch (mode)
                    {
                        case SyncTypeEnum.OneWay:
                            return await SyncDownload(name);
                        case SyncTypeEnum.OneWayToServer:
                            return await SyncUpload(name);
                        case SyncTypeEnum.TwoWay:
                            return TaskAction == WorkTaskEnum.Download ? await SyncDownload(name) : await SyncUpload(name);
                    }
                }

                return false;
            }
            catch (Exception exc)
            {
                System.Console.WriteLine($"SyvatecService.Syncronize: Throw Exceptions {exc.Message}");
                throw exc;
            }
        }

        /// <summary>
        /// Runs one request/response round of a table sync, and repeats until the server sends no
        /// more rows. A response can clear the table, carry rows as JObjects in objs or as
        /// jsonSyncupdate in rows, or carry nothing. Rows are applied in batches, the counters and
        /// server markers are stored, and the response itself, without its rows, is sent back as
        /// the next request. An empty response closes the package and returns true. On any
        /// exception the table is set to WithError or UpdateWarning, its package is released, and
        /// the exception is rethrown.
        /// </summary>
        public static async Task<bool> Syncronize(string name, DateTimeOffset SyncDate, string Json, bool Upload = false)
        {
            jsonServersyncdata server_sync = null;
            var message = new SyncUIMessage();
            var result = false;
            try
            {
                // A 50 ms pause comes before every round, recursive rounds included.
                await Task.Delay(50);

                if (!Upload)
                {
                    // SyncJsonDownload throws instead of returning null, so a null server_sync
                    // below can come only from an upload.
                    server_sync = await SyncJsonDownload(Json, name);
                }
                else
                {
                    server_sync = await SyncJsonUpload(Json, name);
                }

                bool recall = false;

                if (server_sync != null)
                {
                    await Syvatec.RealmDB(async realm =>
                    {
                        var sync_obj = realm.Find<SyncObj>(name);
                        var package = sync_obj?.Package;
                        if (package != null)
                        {
                            var ParentName = package.Parent.Name;
                            if (server_sync.clear != null)
                            {
                                // When clear is true, the table is marked Dummy and every local
                                // record Deleted. For a Dummy table, the final empty response then
                                // calls DeleteRecords.
                                if (server_sync.clear == true)
                                {
                                    realm.Write(() =>
                                    {
                                        package.Parent.Dummy = true;
                                        foreach (ISyncRealmObject record in realm.DynamicApi.All(ParentName))
                                        {
                                            record.Deleted = true;
                                        }
                                    });
                                }
                            }

                            // objs takes precedence: when it has entries, rows is not applied in
                            // this round.
                            if (server_sync.objs?.Length > 0)
                            {
                                SyncObj syncObj = package.Parent;
                                // Counting restarts at 0 when TotalRows is 0, which is how the
                                // closing step leaves a table. Example: TotalRows 1000, RowCounter
                                // 400 and 200 objs give count 400 and end_counter 600. With
                                // total_rows missing from the response, 1000 is used and Progress
                                // is 0.6. A total of 0 gives Progress 1.
                                long count = syncObj.TotalRows != 0 ? syncObj.RowCounter : 0;
                                long end_counter = count + server_sync.objs.Length;

                                float total_rows = server_sync.total_rows ?? syncObj.TotalRows;

                                message.Name = ParentName;
                                message.Status = SyncStatusEnum.Updating;
                                message.Progress = total_rows != 0 ? ((float?)end_counter / total_rows).GetValueOrDefault() : 1f;
                                if (Syvatec.OfflinePageIsVisible)
                                {
                                    Syvatec.InvokeOnMainThread(() =>
                                    {
                                        MessagingCenter.Send(SyvatecService.MessageHub, "SyncUI", message);
                                    });
                                }

                                try
                                {
                                    List<JObject> collection = server_sync.objs.ToList();
                                    // split in multiple write to avoid memory + ui break
                                    int skip = 0;
                                    while (skip < collection.Count)
                                    {
                                        await realm.WriteAsync(async_realm =>
                                        {
                                            var SyncObj = async_realm.Find<SyncObj>(ParentName);
                                            // Each batch of up to 500 rows is its own write
                                            // transaction, and the SyncObj is looked up again in
                                            // that realm. Example: 1200 rows give the batches
                                            // 0–499, 500–999 and 1000–1199.
                                            for (int i = skip; i < skip + 500 && i < collection.Count; i++)
                                            {
                                                collection[i].CrudSync(async_realm, SyncObj);
                                            }
                                        });
                                        skip += 500;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    throw exc;
                                }

                                try
                                {
                                    realm.Write(() =>
                                    {

                                        // Stored after all batches are written. The total is
                                        // truncated from float, and a missing row_version becomes
                                        // 0.
                                        syncObj.TotalRows = (long)total_rows;
                                        syncObj.RowCounter = end_counter;
                                        syncObj.LastRowVersion = server_sync.row_version.GetValueOrDefault();
                                        syncObj.TimeStamp = server_sync.timestamp;
                                        syncObj.Group = server_sync.group;

                                        realm.Add(syncObj, true);
                                    });
                                }
                                catch(Exception exc)
                                {
                                    throw exc;
                                }

                                
                                // The response is reused as the next request: table is set to the
                                // name, rows and objs are removed, and the serializer settings
                                // below leave nulls out, so the markers just received go back to
                                // the server.
                                syncObj = null;
                                realm.Refresh();
                                server_sync.table = name;
                                server_sync.rows = null;
                                server_sync.objs = null;

                                recall = true;
                            }
                            else if (server_sync.rows?.Length > 0)
                            {
                                // The same steps as the objs branch, for rows given as
                                // jsonSyncupdate.
                                SyncObj syncObj = package.Parent;
                                long count = syncObj.TotalRows != 0 ? syncObj.RowCounter : 0;
                                long end_counter = count + server_sync.rows.Length;

                                float total_rows = server_sync.total_rows ?? syncObj.TotalRows;

                                message.Name = ParentName;
                                message.Status = SyncStatusEnum.Updating;
                                message.Progress = total_rows != 0 ? ((float?)end_counter / total_rows).GetValueOrDefault() : 1f;
                                if (Syvatec.OfflinePageIsVisible)
                                {
                                    Syvatec.InvokeOnMainThread(() =>
                                    {
                                        MessagingCenter.Send(SyvatecService.MessageHub, "SyncUI", message);
                                    });
                                }

                                try
                                {
                                    List<jsonSyncupdate> collection = server_sync.rows.ToList();
                                    // split in multiple write to avoid memory + ui break
                                    int skip = 0;
                                    while (skip < collection.Count)
                                    {
                                        await realm.WriteAsync(async_realm =>
                                        {
                                            var SyncObj = async_realm.Find<SyncObj>(ParentName);
                                            for (int i = skip; i < skip + 500 && i < collection.Count; i++)
                                            {
                                                collection[i].CrudSync(async_realm, SyncObj);
                                            }
                                        });
                                        skip += 500;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    throw exc;
                                }

                                try
                                {
                                    realm.Write(() =>
                                    {

                                        syncObj.TotalRows = (long)total_rows;
                                        syncObj.RowCounter = end_counter;
                                        syncObj.LastRowVersion = server_sync.row_version.GetValueOrDefault();
                                        syncObj.TimeStamp = server_sync.timestamp;
                                        syncObj.Group = server_sync.group;

                                        realm.Add(syncObj, true);
                                    });
                                }
                                catch (Exception exc)
                                {
                                    throw exc;
                                }


                                syncObj = null;
                                realm.Refresh();
                                server_sync.table = name;
                                server_sync.rows = null;
                                server_sync.objs = null;

                                recall = true;
                            }
                            else
                            {
                                // No rows means the sync is complete, and the page is told so with
                                // Progress 1.
                                message.Name = ParentName;
                                message.Status = SyncStatusEnum.Updating;
                                message.Progress = 1;
                                if (Syvatec.OfflinePageIsVisible)
                                {
                                    Syvatec.InvokeOnMainThread(() =>
                                    {
                                        MessagingCenter.Send(SyvatecService.MessageHub, "SyncUI", message);
                                    });
                                }

                                realm.Write(() =>
                                {
                                    var package_parent = package.Parent;

                                    // A table marked Dummy by a clear response has DeleteRecords
                                    // called on its first record.
                                    if (package_parent.Dummy)
                                    {
                                        var dummy = realm.DynamicApi.All(ParentName).FirstOrDefault() as ISyncRealmObject;
                                        if (dummy != null)
                                        {
                                            dummy.DeleteRecords(realm);
                                        }
                                    }

                                    // Closing the table: SyncDate becomes LastSyncDate, the status
                                    // becomes Updated, the counters and Dummy are reset, and the
                                    // package is removed, which ends the busy state.
                                    package_parent.LastSyncDate = SyncDate;
                                    package_parent.StatusRaw = (int)SyncStatusEnum.Updated;
                                    package_parent.Package = null;
                                    package_parent.TotalRows = 0;
                                    package_parent.RowCounter = 0;
                                    package_parent.Dummy = false;
                                    realm.Add(package_parent, true);
                                    realm.Remove(package);
                                });

                                realm.Refresh();
                                result = true;
                            }
                        }
                        else
                        {
                            // A response for a table without a package counts as done only for an
                            // upload.
                            if (Upload)
                            {
                                result = true;
                            }
                        }
                    });
                }
                else if (Upload)
                {
                    result = true;
                }

                // Each later round's result replaces this one, so the outcome is that of the last,
                // empty round.
                if (recall)
                {
                    result = await Syncronize(name, SyncDate, JsonConvert.SerializeObject(server_sync, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        Converters = new List<JsonConverter>() { new Newtonsoft.Json.Converters.IsoDateTimeConverter() { DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff'Z'" } }
                    }), Upload);
                }
            }
            catch (Exception e)
            {
                // A message containing "not found for table" marks the table UpdateWarning, and
                // any other error marks it WithError. The package stays attached with the message
                // stored and IsBusy cleared, so the next Syncronize(name, action) is not refused.
                bool updateWarning = e.Message.Contains("not found for table");

                System.Console.WriteLine($"SyvatecService.Syncronize: Throw Exceptions {e.Message}");

                Syvatec.RealmDB(realm =>
                {
                    var sync_obj = realm.Find<SyncObj>(name);
                    var package = sync_obj?.Package;
                    if (package != null)
                    {
                        realm.Write(() =>
                        {
                            sync_obj.StatusRaw = updateWarning ? (int)SyncStatusEnum.UpdateWarning : (int)SyncStatusEnum.WithError;
                            realm.Add(sync_obj, true);
                            package.ErrorMessage = e.Message;
                            package.IsBusy = false;
                        });
                    }

                    realm.Refresh();
                });

                // The page gets the same status with Progress 0 before the exception is rethrown
                // to the caller.
                message.Name = name;
                message.Status = updateWarning ? SyncStatusEnum.UpdateWarning : SyncStatusEnum.WithError;
                message.Progress = 0;
                if (Syvatec.OfflinePageIsVisible)
                {
                    Syvatec.InvokeOnMainThread(() =>
                    {
                        MessagingCenter.Send(SyvatecService.MessageHub, "SyncUI", message);
                    });
                }

                throw e;
            }
            finally
            {
                // server_sync is disposed only after any recursive round has already serialized
                // it.
                server_sync?.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Requests the next package of rows for a table with version(2), sending the previous
        /// request or response as the body. A failed answer or a missing result throws, so callers
        /// get either data or an exception.
        /// </summary>
        public static async Task<jsonServersyncdata> SyncJsonDownload(string json, string name)
        {
            jsonServersyncdata result = null;
            await RestService.MakeRequest<jsonRootobject, jsonServersyncdata>(Connection, $"/execservice.vcmd?commands=OffLine_GetNextPackage application({Syvatec.Name}) deviceid({DeviceId}) table({name}) version(2)", null,
                async (success_result) =>
                {
                    try
                    {
                        if (!success_result.success)
                            throw new Exception(SyvatecException + success_result?.error?.message);

                        result = success_result.data as jsonServersyncdata;
                    }
                    finally
                    {
                        success_result.data = null;
                        success_result?.Dispose();
                    }
                },
                (exception) =>
                {
                    throw exception;
                }, json);

            if (result == null)
            {
                throw new Exception();
            }

            return result;
        }

        /// <summary>
        /// Sends one page of local changes. A failed answer is shown in an alert and then thrown.
        /// If no callback ran, success stays null and "Error: no response" is thrown. A null data
        /// object on success is returned as null.
        /// </summary>
        public static async Task<jsonServersyncdata> SyncJsonUpload(string json, string name)
        {
            bool? success = null;
            jsonServersyncdata result = null;
            await RestService.MakeRequest<jsonRootobject, jsonServersyncdata>(Connection, $"/execservice.vcmd?commands=OffLine_UploadPackage application({Syvatec.Name}) deviceid({DeviceId}) table({name})", null,
                async (success_result) =>
                {
                    try
                    {
                        if (!success_result.success)
                        { 
                            string message = SyvatecException + success_result?.error?.message;
                            Syvatec.InvokeOnMainThread(async () =>
                            {
                                await Syvatec.DisplayAlert(message);
                            });

                            throw new Exception(message);
                        }

                        success = success_result.success;
                        result = success_result.data as jsonServersyncdata;
                    }
                    finally
                    {
                        success_result.data = null;
                        success_result?.Dispose();
                    }
                },
                (exception) =>
                {
                    throw exception;
                }, json);

            if (success == null)
            {
                throw new Exception("Error: no response");
            }

            return result;
        }

        /// <summary>
        /// Returns true when the server accepts the change. A failure shows the server message, or
        /// n/d when there is none, and returns false. The response is disposed by the using block,
        /// and both passwords are URL-escaped.
        /// </summary>
        public static async Task<bool> ChangePassword(string old_password, string new_password)
        {
            bool result = false;
            await RestService.MakeRequest<jsonRootobject, jsonRootobject>(Connection, $"/execservice.vcmd?commands=ChangeUserPassword oldpassword({Uri.EscapeDataString(old_password)}) newpassword({Uri.EscapeDataString(new_password)})", null,
                async (success_result) =>
                {
                    using(success_result)
                    {
                        if (!success_result.success)
                        {
                            string message = success_result?.error?.message ?? "n/d";
                            Syvatec.InvokeOnMainThread(async () =>
                            {
                                await Syvatec.DisplayAlert(message);
                            });

                            return;
                        }
                        
                        result = true;
                    }
                },
                (exception) =>
                {
                    throw exception;
                });

            return result;
        }

        /// <summary>
        /// Uploads a new avatar from stream under filename. On a failed answer the message is shown
        /// and the callback returns before success is set, so the method then throws "Error: no
        /// response", just as it does when no callback runs.
        /// </summary>
        public static async Task<jsonUploadFile> ChangeUserAvatar(string filename, Stream stream)
        {
            bool? success = null;
            jsonUploadFile result = null;
            await RestService.MakeRequestWithStream<jsonRootobject, jsonUploadFile>(Connection, $"/execservice.vcmd?commands=ChangeUserAvatar filename({filename})", null,
                async (success_result) =>
                {
                    try
                    {
                        if (!success_result.success)
                        {
                            string message = SyvatecException + success_result?.error?.message;
                            Syvatec.InvokeOnMainThread(async () =>
                            {
                                await Syvatec.DisplayAlert(message);
                            });

                            return;
                        }

                        success = success_result.success;
                        result = success_result.data as jsonUploadFile;
                    }
                    finally
                    {
                        success_result.data = null;
                        success_result?.Dispose();
                    }
                },
                (exception) =>
                {
                    throw exception;
                }, stream);

            if(success == null)
            {
                throw new Exception("Error: no response");
            }

            return result;
        }

       

        /// <summary>
        /// True whenever the success callback runs, without reading success_result.success; errors
        /// are ignored. Only the email is URL-escaped.
        /// </summary>
        public static async Task<bool> SendStoreMail(string email, string template_id, string store_id)
        {
            bool result = false;
            await RestService.MakeRequest<jsonRootobject, jsonRootobject>(Connection, $"/execservice.vcmd?commands=POSible_SendStoreMail storeid({store_id}) mailtemplate({template_id}) mail({Uri.EscapeDataString(email)})", null,
                async (success_result) =>
                {
                    result = true;
                },
                (exception) =>
                {
                });

            return result;
        }

        /// <summary>
        /// Works like SendStoreMail, but posts json as the request body.
        /// </summary>
        public static async Task<bool> SendReceiptMail(string email, string template_id, string json)
        {
            bool result = false;
            await RestService.MakeRequest<jsonRootobject, jsonRootobject>(Connection, $"/execservice.vcmd?commands=POSible_SendReceiptMail mailtemplate({template_id}) mail({Uri.EscapeDataString(email)})", null,
                async (success_result) =>
                {
                    result = true;
                },
                (exception) =>
                {
                }, json);

            return result;
        }

        /// <summary>
        /// Posts a board request to /api/RetrieveBoardData. The filter keeps only the date part and
        /// the hour of date, so 14:30 on a day sends that day as yyyy-MM-dd and hour 14, giving
        /// {"board":b,"params":{"store":..,"operator":..,"date":..,"hour":14}}. A failed answer is
        /// shown in an alert and gives null.
        /// </summary>
        public static async Task<jsonBoardsdata[]> RetrieveBoardData(string board, string store, string operator_code, DateTime date)
        {
            jsonBoardsdata[] result = null;
            var old_filter = new JObject() { { "store", store }, { "operator", operator_code }, { "date", date.Date.ToString("yyyy-MM-dd") }, { "hour", date.Hour } };
            JObject filter = new JObject() { { "board", board }, { "params", old_filter } };
            await RestService.MakeRequest<jsonRootobject, jsonBoardsdata[]>(Connection, $"/api/RetrieveBoardData", null,
                async (success_result) =>
                {
                    if (!success_result.success)
                    {
                        string message = SyvatecException + success_result?.error?.message;
                        Syvatec.InvokeOnMainThread(async () =>
                        {
                            await Syvatec.DisplayAlert(message);
                        });

                        return;
                    }

                    result = success_result.data.ToArray<jsonBoardsdata>(); 
                    success_result.data = null;
                },
                (exception) =>
                {
                    throw exception;
                }, filter.ToString());

            return result;

        }
    }
}
