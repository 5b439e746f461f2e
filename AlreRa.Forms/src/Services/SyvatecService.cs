/*
 * Wraps loyalty customer-data-capture operations as server commands sent through the shared
 * RestService and Connection of Syvatec.Forms.Services.SyvatecService. Most methods build an
 * "/execservice.vcmd?commands=..." string with arguments in parentheses, optionally send a JSON
 * body, and copy the reply into a local variable inside the success callback. That callback throws
 * when the server reports no success. Whether the exception reaches the caller depends on the
 * error callback: some methods rethrow it, while others only log it and return their default
 * value. Many commands embed AlreRa.CDCSetup, the same name GetSetup uses to fetch and cache
 * AlreRa.Setup. Sync_Offline builds a websocket registration that queues Realm downloads, and
 * Download blocks the calling thread until a file is saved.
 */
using System;
using System.Net;
using System.Collections.Generic;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Models;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Syvatec.Forms.Services;
using AlreRa.Forms.ViewModels;
using newtonsoft = Newtonsoft.Json.Linq;
using net = System.Net;
using System.Net.Http;
using Realms;
using Syvatec.Forms;
using Syvatec.Forms.Services.WebSocket.Objects;
using Syvatec.Forms.Services.WebSocket;
using AlreRa.Forms.Models;

namespace AlreRa.Forms.Services
{
	/// <summary>
	/// Holds no fields of its own; all shared state lives in AlreRa and in
	/// Syvatec.Forms.Services.SyvatecService.
	/// </summary>
	public static class SyvatecService
	{
		/// <summary>
		/// Returns true at once when no CDC setup name is configured. Otherwise it returns true
		/// only if the request succeeds and the reply is handled. The UI adjustments after the
		/// request run in either case and use whatever AlreRa.Setup holds by then, whether freshly
		/// loaded or cached earlier.
		/// </summary>
		public static async Task<Boolean> GetSetup()
		{
			Boolean result = true;

			if (String.IsNullOrEmpty(AlreRa.CDCSetup))
			{
				return true;
			}

			result = false;

			await Task.Delay(TimeSpan.FromMilliseconds(10));

			String hash = String.Empty;

			// The cached hash is sent only when one exists, so the server can mark its reply
			// keepCache. The leading space keeps it apart from the language argument.
			if (!string.IsNullOrEmpty(AlreRa.Setup?.hash))
			{
				hash = $" hash({AlreRa.Setup.hash})";
			}

			try
			{
				await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonGetcdcsetup>(Syvatec.Forms.Services.SyvatecService.Connection, $"/execservice.vcmd?commands=LoyaltyCDC_GetSetup name({AlreRa.CDCSetup}) language({System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName}){hash}", null,
					async (success_result) =>
					{
						if (!success_result.success)
						{
							throw new Exception(success_result?.error?.message ?? "NoSuccess");
						}

						var record = success_result.data as jsonGetcdcsetup;
						success_result.data = null;

						// When keepCache is true, the cached setup and its saved data stay
						// untouched. Otherwise the old setup is disposed before being replaced,
						// and the raw response text is saved alongside it.
						if (record?.keepCache != true)
						{
							AlreRa.Setup?.Dispose();
							AlreRa.Setup = record;
							await AlreRa.Setup.Save(success_result.raw);
						}

						// Set only after the record has been stored, so a failing Save leaves the
						// result false.
						result = true;
					},
					(exception) =>
					{
						// Rethrowing sends transport errors to the catch below, which turns every
						// failure into a false result.
						throw exception;
					},
					null,
					true
				);
			}
			catch (Exception ex)
			{
				Console.WriteLine($"SyvatecService.GetSetup: Throw Exceptions {ex.Message}");
				result = false;
			}

			// Checks the cached setup even when the request just failed; only the exact string "1"
			// hides the menu with the double-opt-in message.
			if (AlreRa.Setup?.setup["DisableMailDoubleOptin"]?.ToString() == "1")
			{
				(Syvatec.Forms.Syvatec.App.MainPage as Syvatec.Forms.Views.Flyout)?.HideMenu(global::AlreRa.Forms.Resources.AppResources.CustomerWaitingForDoubleOptin);
			}

			// The capture page is built only when the setup has both a hash and enrollment data.
			// Otherwise the two capture menu items are disabled through MessagingCenter, with
			// MessageHub as the sender.
			if (!string.IsNullOrEmpty(AlreRa.Setup?.hash) && AlreRa.Setup?.enrollmentData != null)
			{
				AlreRa.CustomerDataCapturePage = new Views.CustomerDataCapturePage(null);
				AlreRa.CustomerDataCaptureNavigationPage = new Syvatec.Forms.Views.NavigationPageEx(AlreRa.CustomerDataCapturePage);
			}
			else
			{
				Xamarin.Forms.MessagingCenter.Send<object, Syvatec.Forms.ViewModels.EnableItemsExt[]>(Syvatec.Forms.Services.SyvatecService.MessageHub, "EnableItemsExt", new Syvatec.Forms.ViewModels.EnableItemsExt[] { new Syvatec.Forms.ViewModels.EnableItemsExt("AlreRa_CustomerDataCapture", false), new Syvatec.Forms.ViewModels.EnableItemsExt("AlreRa_CustomerWaitingForDoubleOptin", false) });
			}

			return result;
		}

		/// <summary>
		/// Requests every kLoyaltyCDCSetup record with spaces already encoded as %20. Errors are
		/// only logged, so a failure returns null. The request is the same as GetLoyaltyAppSetup;
		/// only the log text differs.
		/// </summary>
		public static async Task<DynamicObject[]> GetCDC_AppSetup(Connection connection)
		{
			DynamicObject[] result = null;

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonProcessView>(connection, $"/execservice.vcmd?commands=incrementalsearch%20class(kLoyaltyCDCSetup)%20limit(0)", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					throw new Exception(success_result.error.message);
				}

				// The records array is taken and then detached from the response object.
				result = (success_result.data as jsonProcessView).records;
				(success_result.data as jsonProcessView).records = null;
			},
			(exception) =>
			{
				Console.WriteLine($"SyvatecService.GetCDC_AppSetup: Throw Exceptions {exception.Message}");
			}
			);

			return result;
		}
		/// <summary>
		/// The json string is the request body. The issuestore argument, holding the connection's
		/// StoreId, is appended only when addIssueStore is true. Server and transport errors both
		/// reach the caller.
		/// </summary>
		public static async Task<jsonValidateenrollment> UpdateEnrollment(string json, Boolean addIssueStore)
		{
			jsonValidateenrollment result = null;

			String issueStorecommand = String.Empty;
			if (addIssueStore)
			{
				issueStorecommand = $" issuestore({Syvatec.Forms.Services.SyvatecService.Connection.StoreId})";
			}

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonValidateenrollment>(Syvatec.Forms.Services.SyvatecService.Connection, $"/execservice.vcmd?commands=Loyalty_UpdateEnrollment cdcsetup({AlreRa.CDCSetup}){issueStorecommand}", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					throw new Exception(success_result.error.message);
				}

				result = success_result.data as jsonValidateenrollment;
				success_result.data = null;
			},
			(exception) =>
			{
				throw exception;
			},
			json
			);

			return result;
		}

		/// <summary>
		/// Always sends issuestore, and inserts the card code into the command without escaping.
		/// Errors reach the caller.
		/// </summary>
		public static async Task<jsonValidateenrollment> ValidateEnrollment(string json, string card)
		{
			jsonValidateenrollment result = null;

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonValidateenrollment>(Syvatec.Forms.Services.SyvatecService.Connection, $"/execservice.vcmd?commands=LoyaltyApp_ValidateEnrollment cdcsetup({AlreRa.CDCSetup}) issuestore({Syvatec.Forms.Services.SyvatecService.Connection.StoreId}) cardcode({card})", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					throw new Exception(success_result.error.message);
				}

				result = success_result.data as jsonValidateenrollment;
				success_result.data = null;
			},
			(exception) =>
			{
				throw exception;
			},
			json
			);

			return result;
		}

		/// <summary>
		/// Carries no setup or store argument; everything the server needs travels in the json
		/// body.
		/// </summary>
		public static async Task<jsonValidateenrollment> AppendToSubscribedQueue(string json)
		{
			jsonValidateenrollment result = null;

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonValidateenrollment>(Syvatec.Forms.Services.SyvatecService.Connection, $"/execservice.vcmd?commands=LoyaltyCrm_AppendToSubscribedQueue", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					throw new Exception(success_result.error.message);
				}

				result = success_result.data as jsonValidateenrollment;
				success_result.data = null;
			},
			(exception) =>
			{
				throw exception;
			},
			json
			);

			return result;
		}

		public static async Task<DynamicObject[]> GetLoyaltyAppSetup(Connection connection)
		{
			DynamicObject[] result = null;

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonProcessView>(connection, $"/execservice.vcmd?commands=incrementalsearch%20class(kLoyaltyCDCSetup)%20limit(0)", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					throw new Exception(success_result.error.message);
				}

				result = (success_result.data as jsonProcessView).records;
				(success_result.data as jsonProcessView).records = null;
			},
			(exception) =>
			{
				Console.WriteLine($"SyvatecService.GetLoyaltyAppSetup: Throw Exceptions {exception.Message}");
			}
			);

			return result;
		}

		/// <summary>
		/// Returns the server's integer answer, or -1 if the callback never sets it. The email is
		/// escaped with Uri.EscapeDataString. The existingcustomertoken clause is added only for a
		/// non-empty id, so without one the command ends in a trailing space. Errors reach the
		/// caller.
		/// </summary>
		public static async Task<int> CheckEmailExists(string email, string id)
		{
			int result = -1;

			String existingCustomerClause = String.Empty;
			if (!String.IsNullOrEmpty(id))
			{
				existingCustomerClause = $"existingcustomertoken({id})";
			}

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonResult>(Syvatec.Forms.Services.SyvatecService.Connection, $"/execservice.vcmd?commands=Loyalty_Email_Exists value({Uri.EscapeDataString(email)}) {existingCustomerClause}", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					throw new Exception(success_result.error.message);
				}

				result = (success_result.data as jsonResult).result;
			},
			(exception) =>
			{
				throw exception;
			}
			);

			return result;
		}

		/// <summary>
		/// Reply of CheckPhoneExists: code stays -1 unless the server succeeds, and message carries
		/// the server's error text.
		/// </summary>
		public class CheckResult
		{
			public int code { get; set; }
			public string message { get; set; }
		}

		/// <summary>
		/// Unlike CheckEmailExists, a server-side failure does not throw; it fills message and
		/// leaves code at -1. Only "+" is escaped, because a raw plus in a query string is decoded
		/// as a space. For example, "+39 123" becomes "%2B39 123". Transport errors are still
		/// rethrown.
		/// </summary>
		public static async Task<CheckResult> CheckPhoneExists(string phone, string id)
		{

			CheckResult result = new CheckResult() { code = -1, message = String.Empty };

			String existingCustomerClause = String.Empty;
			if (!String.IsNullOrEmpty(id))
			{
				existingCustomerClause = $"existingcustomertoken({id})";
			}

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonResult>(Syvatec.Forms.Services.SyvatecService.Connection, $"/execservice.vcmd?commands=Loyalty_Phone_Exists value({phone.Replace("+", "%2B")}) {existingCustomerClause}", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					result.message = success_result.error.message;
				}
				else
				{
					result.code = (success_result.data as jsonResult).result;
				}


			},
			(exception) =>
			{
				throw exception;
			}
			);

			return result;
		}

		/// <summary>
		/// Sends the card code unescaped and returns the server's integer, or -1 if none is set.
		/// Errors reach the caller.
		/// </summary>
		public static async Task<int> CheckCardCodeExists(string card_code)
		{
			int result = -1;

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonResult>(Syvatec.Forms.Services.SyvatecService.Connection, $"/execservice.vcmd?commands=Loyalty_CardCode_Exists value({card_code})", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					throw new Exception(success_result.error.message);
				}

				result = (success_result.data as jsonResult).result;
			},
			(exception) =>
			{
				throw exception;
			}
			);

			return result;
		}

		/// <summary>
		/// Passes failifactive(false) together with the CDC setup name. Errors are only logged, so
		/// failure yields null.
		/// </summary>
		public static async Task<DynamicObject> GetCustomerDataByCardCode(string card)
		{
			DynamicObject result = null;

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonDataRecord>(Syvatec.Forms.Services.SyvatecService.Connection, $"/execservice.vcmd?commands=LoyaltyApp_GetCustomerDataByCardCode cdcsetup({AlreRa.CDCSetup}) failifactive(false) cardcode({card})", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					throw new Exception(success_result.error.message);
				}

				result = (success_result.data as jsonDataRecord).record;
				success_result.data = null;
			},
			(exception) =>
			{
				Console.WriteLine($"SyvatecService.GetCustomerDataByCardCode: Throw Exceptions {exception.Message}");
			}
			);

			return result;

		}

		/// <summary>
		/// Sends the json body with the CDC setup name and returns the reply record. Errors reach
		/// the caller.
		/// </summary>
		public static async Task<jsonNegoziandoRecord> ValidateEnrollment_Negoziando(string json)
		{
			jsonNegoziandoRecord result = null;

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonNegoziandoRecord>(Syvatec.Forms.Services.SyvatecService.Connection, $"/execservice.vcmd?commands=Loyalty_ValidateEnrollment_Negoziando cdcsetup({AlreRa.CDCSetup})", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					throw new Exception(success_result.error.message);
				}

				result = success_result.data as jsonNegoziandoRecord;
				success_result.data = null;
			},
			(exception) =>
			{
				throw exception;
			},
			json
			);

			return result;
		}

		/// <summary>
		/// Returns the server's token-action reply for the given token. Errors reach the caller.
		/// </summary>
		public static async Task<jsonTokenAction> ResendToken(string token)
		{
			jsonTokenAction result = null;

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonTokenAction>(Syvatec.Forms.Services.SyvatecService.Connection, $"/execservice.vcmd?commands=LoyaltyApp_ResendToken token({token})", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					throw new Exception(success_result.error.message);
				}

				result = success_result.data as jsonTokenAction;
				success_result.data = null;
			},
			(exception) =>
			{
				throw exception;
			}
			);

			return result;

		}

		/// <summary>
		/// Sends the token and code with redirect(false). Success means the reply status is null or
		/// empty; any non-empty status returns false.
		/// </summary>
		public static async Task<Boolean> ProcessToken(string token, string code)
		{
			Boolean result = false;

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonTokenAction>(Syvatec.Forms.Services.SyvatecService.Connection, $"/execservice.vcmd?commands=LoyaltyApp_ProcessToken token({token}) code({code}) redirect(false)", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					throw new Exception(success_result.error.message);
				}

				result = String.IsNullOrEmpty((success_result.data as jsonTokenAction).status);
			},
			(exception) =>
			{
				throw exception;
			}
			);

			return result;
		}

		/// <summary>
		/// Returns true as soon as the server reports success; the jsonEmpty payload is not read.
		/// </summary>
		public static async Task<Boolean> TurnOffNormalization(string userid)
		{
			Boolean result = false;

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonEmpty>(Syvatec.Forms.Services.SyvatecService.Connection, $"/execservice.vcmd?commands=Loyalty_TurnOffNormalization customertoken({userid})", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					throw new Exception(success_result.error.message);
				}

				result = true;
			},
			(exception) =>
			{
				throw exception;
			}
			);

			return result;
		}

		/// <summary>
		/// Issues a REST GET on kLoyaltyCustomer with the caller's filter, sorted by name and then
		/// surname, and passes 50 as the last argument. A reply without an "array" key gives an
		/// empty list. A failed request is only logged, so null is returned.
		/// </summary>
		public static async Task<List<Result_LoyaltyCustomer>> SearchLoyaltyCustomers(string filter)
		{
			List<Result_LoyaltyCustomer> result = null;

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRestRequest(
				Syvatec.Forms.Services.SyvatecService.Connection,
				HttpMethod.Get,
				"kLoyaltyCustomer",
				null,
				filter,
				"name,surname",
				async (success_result) =>
				{
					result = new List<Result_LoyaltyCustomer>();

					if (success_result.ContainsKey("array"))
					{
						foreach (var item in success_result["array"] as DynamicObject[])
						{
							result.Add(new Result_LoyaltyCustomer(item));
						}
					}
				},
				(exception) =>
				{
					Console.WriteLine($"SyvatecService.SearchLoyaltyCustomers: Throw Exceptions {exception.Message}");
				},
				50);

			return result;
		}

		/// <summary>
		/// Issues a REST GET on kLoyaltyCustomer with the id as the second argument and -1 as the
		/// last argument. The whole response is wrapped in a single customer. Errors are logged,
		/// and null is returned.
		/// </summary>
		public static async Task<Result_LoyaltyCustomer> GetLoyaltyCustomer(string id)
		{
			Result_LoyaltyCustomer result = null;

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRestRequest(
				Syvatec.Forms.Services.SyvatecService.Connection,
				HttpMethod.Get,
				"kLoyaltyCustomer",
				id,
				filter: null,
				order: null,
				async (success_result) =>
				{
					result = new Result_LoyaltyCustomer(success_result);
				},
				(exception) =>
				{
					Console.WriteLine($"SyvatecService.GetLoyaltyCustomer: Throw Exceptions {exception.Message}");
				},
				-1);

			return result;
		}

		/// <summary>
		/// Returns null unless a CDC setup name is configured and user info is present. Otherwise
		/// it returns a registration named "Sync_Offline" that handles "change_notify" messages and
		/// is tagged with this device's id.
		/// </summary>
		public static async Task<WebSocketRegisterClass> Sync_Offline()
		{
			if (String.IsNullOrEmpty(AlreRa.CDCSetup) || Syvatec.Forms.Services.SyvatecService.UserInfo == null)
			{
				return null;
			}

			String id = "Sync_Offline";


			return new WebSocketRegisterClass()
			{
				Id = id,
				MessageMethod = "change_notify",
				Engage = async (jsonWsMessage obj) =>
				{
					jsonWsSyncOffline sync_message = obj as jsonWsSyncOffline;

					// random_delay is treated as minutes and converted to milliseconds, so each
					// device waits a random time. For example, 5 gives a wait of 0 to 299,999 ms,
					// since Random.Next excludes its upper bound.
					if (sync_message.change_notify.random_delay.GetValueOrDefault() != 0)
					{
						await Task.Delay(new Random().Next(0, sync_message.change_notify.random_delay.Value * 1000 * 60));
					}

					// Each alias is looked up as a SyncObj key inside the Realm callback. Unknown
					// aliases are skipped, and each known one is queued as a Download task stamped
					// with the current UTC time.
					Syvatec.Forms.Syvatec.RealmDB((Realm realm) =>
					{

						foreach (var alias in sync_message.change_notify.alias_list)
						{
							var sync_obj = realm.Find<SyncObj>(alias);
							if (sync_obj != null)
							{
								Syvatec.Forms.Syvatec.SyncQueue.AddTask(new WorkTask(realm, sync_obj, System.DateTime.UtcNow, WorkTaskEnum.Download));
							}
						}
					});
				},
				Attributes = new Dictionary<string, string[]>() { { "device", new string[] { Syvatec.Forms.Services.SyvatecService.DeviceId } } }
			};
		}

		/// <summary>
		/// Resolves the URL through RestService.UrlImage and blocks until the download finishes. It
		/// returns a stream over the saved file, or null when the download or the write fails.
		/// </summary>
		public static System.IO.Stream Download(string url, string full_path)
		{
			Uri uri = new Uri(RestService.UrlImage(url));

			System.IO.Stream result = null;
			using (System.Threading.ManualResetEvent resetEvent = new System.Threading.ManualResetEvent(false))
			{
				using (WebClient wc = new WebClient())
				{
					wc.DownloadDataCompleted += (s, e) =>
					{
						if (e.Error != null)
						{
							Console.WriteLine("SyvatecService.Download: Download error - " + e.Error.Message);
							resetEvent.Set();
							return;
						}

						// A reply under 100 bytes is logged as text because it may be an error
						// message. It is still written to the file afterwards.
						if (e.Result.Length < 100)
						{
							Console.WriteLine("SyvatecService.Download: Download error - " + System.Text.Encoding.UTF8.GetString(e.Result, 0, e.Result.Length));
						}

						try
						{
							System.IO.File.WriteAllBytes(full_path, e.Result);
							// Reads the data back from disk, so the returned stream holds exactly
							// what was saved.
							result = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(full_path));
						}
						catch (Exception ex)
						{
							Console.WriteLine("SyvatecService.Download: Write error - " + ex.Message);
						}
						// Every path through the handler sets the event; otherwise WaitOne below
						// would block forever.
						resetEvent.Set();
					};
					// Waiting on Task.Run only covers starting the asynchronous download; WaitOne
					// is what waits for the completed event.
					Task.Run(() => wc.DownloadDataAsync(uri)).Wait();
					resetEvent.WaitOne();

					return result;
				}
			}
		}

		/// <summary>
		/// Fetches VALIDATEACCOUNT activation tokens whose payload contains this store's id.
		/// Failures are logged, and null is returned.
		/// </summary>
		public static async Task<LoyaltyCustomerActivationToken[]> GetActivationTokens()
		{
			LoyaltyCustomerActivationToken[] result = null;

			DateTime now = DateTime.Now;
			// Keeps tokens expiring after local now plus seven days minus thirty minutes. For
			// example, a call at 10:00 sets the threshold at 09:30 seven days later.
			String queryfilter = $"field(expiration) gt('{now.AddDays(7).AddMinutes(-30).ToString("yyyy-MM-ddTHH:mm:ss.fff")}') and(field(processistruction) eq('VALIDATEACCOUNT') and(field(payload) lk('%{Syvatec.Forms.Services.SyvatecService.Connection.StoreId}%')))";

			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRestRequest<LoyaltyCustomerActivationToken[]>(
				Syvatec.Forms.Services.SyvatecService.Connection,
				HttpMethod.Get,
				"data/kLoyaltyCustomerActivationToken",
				null,
				queryfilter,
				async (success_result) =>
				{
					result = success_result;
				},
				(exception) =>
				{
					Console.WriteLine($"SyvatecService.GetActivationTokens: Throw Exceptions {exception.Message}");
				});

			return result;
		}

		/// <summary>
		/// Builds the request body as a JObject with the key names the server expects, and sends it
		/// to LoyaltyApp_RegenerateToken. Errors reach the caller.
		/// </summary>
		public static async Task<jsonValidateenrollment> UpdateActivationToken(string tokensource, string email, string phone, string token)
		{
			jsonValidateenrollment result = null;

			var requestBody = new newtonsoft.JObject
				{
					{ "activationtoken", token },
					{ "ActivationChoice", tokensource },
					{ "EmailAddress", email },
					{ "MobileNumber", phone },
				};


			await Syvatec.Forms.Services.SyvatecService.RestService.MakeRequest<jsonRootobject, jsonValidateenrollment>(Syvatec.Forms.Services.SyvatecService.Connection, $"/execservice.vcmd?commands=LoyaltyApp_RegenerateToken", null,
			async (success_result) =>
			{
				if (!success_result.success)
				{
					throw new Exception(success_result.error.message);
				}

				result = success_result.data as jsonValidateenrollment;
				success_result.data = null;
			},
			(exception) =>
			{
				throw exception;
			},
			requestBody.ToString()
			);

			return result;
		}


	}
}
