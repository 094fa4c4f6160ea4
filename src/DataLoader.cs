/*
 * Talks to a JSON web service by POSTing to method names under /json/reply/. Each call builds a
 * fresh authenticated RestClient from settings and a request whose body carries the settings
 * token, an optional LastUpdate and the call's parameters. ProcessResponse then turns transport
 * errors and non-empty server Error fields into exceptions. Read calls send the sync time stored
 * for their method name, and list-returning calls throw when the list is missing. CheckConnection
 * and CheckTimeZone are guards that throw on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ProductionApp.Data;
using ProductionApp.Data.MetaData;
using ProductionApp.WebServicesRequest;
using ProductionApp.WebServicesResponse;
using RestSharp;
using RestSharp.Authenticators;
using Xamarin.Essentials;

namespace ProductionApp
{
    public class DataLoader
    {
        public static RestClient InitClient()
        {
            // The stored password goes through PasswordHelper.DecodePassword first; because the
            // client is rebuilt on every call, changed settings apply to the next request.
            return new RestClient(GetBaseURL())
            {
                Authenticator = new HttpBasicAuthenticator(App.Settings.WebServiceLogin, PasswordHelper.DecodePassword(App.Settings.WebServicePassword)),
                Encoding = System.Text.Encoding.UTF8
            };
        }

        /// <summary>
        /// Token is always added first and LastUpdate next, so a parameter named Token or
        /// LastUpdate makes Dictionary.Add throw on the duplicate key.
        /// </summary>
        protected static RestRequest InitRequest(string method, Dictionary<string, object> parameters = null, DateTime? lastUpdate = null)
        {
            var request = new RestRequest(method, Method.POST);
            var body = new Dictionary<string, object>()
            {
                { "Token", App.Settings.Token }
            };

            if (lastUpdate != null)
            {
                // Full precision with offset; the escaped colons stay ':' whatever the culture's
                // time separator is.
                body.Add("LastUpdate", lastUpdate.Value.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffzzz"));
            }

            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    // DateTime values become strings here: an Unspecified 14:05:30 goes out as
                    // ...T14:05:30 with no fraction or offset, while a Local one on a UTC+3 device
                    // becomes ...T14:05:30.0000000+03:00. Other values are left to the JSON
                    // serializer.
                    if (parameter.Value is DateTime dateParameter)
                    {
                        body.Add(parameter.Key, dateParameter.Kind == DateTimeKind.Unspecified ? dateParameter.ToString("yyyy-MM-ddTHH\\:mm\\:ss") : dateParameter.ToString("yyyy-MM-ddTHH\\:mm\\:ss.fffffffzzz"));
                    }
                    else
                    {
                        body.Add(parameter.Key, parameter.Value);
                    }
                }
            }

            request.AddJsonBody(body);

            return request;
        }

        private static string GetBaseURL()
        {
            // Plain HTTP; RestSharp appends the method name to this base to form the endpoint.
            return $"http://{App.Settings.WebServiceIP}:{App.Settings.WebServicePort}/json/reply/";
        }

        public static void CheckConnection()
        {
            // Only full internet access passes; limited or local-only access also throws.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                throw new Exception("Интернет соединение отсутствует");
            }
        }

        public static async Task CheckTimeZone()
        {
            var client = InitClient();
            var method = "GetNow";
            var request = InitRequest(method);
            var response = await client.ExecuteAsync(request);
            var result = ProcessResponse<GetNowResponse>(response);

            // Compares the server's GetNow time with the device clock by calendar day and hour
            // only, so minutes are ignored; a device at 11:20 against a server at 10:20 throws.
            if (result.Date.Date != DateTime.Today || result.Date.Hour != DateTime.Now.Hour)
            {
                throw new Exception("Не верно задан часовой пояс или время в настройках системы. Установите корректый часовой пояс и время для продолжения.");
            }
        }

        private static T ProcessResponse<T>(IRestResponse response)
        {
            // Transport failures are rethrown as they are, before the body is read.
            if (response.ErrorException != null)
            {
                throw response.ErrorException;
            }

            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(response.Content);

            // Only result types implementing IRequestResult get their Error checked; other types
            // are returned without a server-error check.
            if (result is IRequestResult requestResult)
            {
                if (!string.IsNullOrEmpty(requestResult.Error))
                {
                    throw new Exception(requestResult.Error);
                }
            }

            return result;
        }

        public static async Task<ProductionaAppGetDataResponse> GetAllData(ProductionaAppGetDataRequest requestParameters)
        {
            var method = "ProductionaAppGetData";
            var client = InitClient();
            var parameters = new Dictionary<string, object>
            {
                { "CheckScheduledInventory", requestParameters.CheckScheduledInventory },
                { "GetArticleGroups", requestParameters.GetArticleGroups },
                { "GetArticles", requestParameters.GetArticles },
                { "GetIngredientGroups", requestParameters.GetIngredientGroups },
                { "GetIngredients", requestParameters.GetIngredients },
                { "GetEmployees", requestParameters.GetEmployees },
            };
            // The flags share the body with Token and LastUpdate, and LastUpdate is the sync time
            // stored under this method name.
            var request = InitRequest(method, parameters, App.Settings.GetLastSyncTime(method));

            request.AddJsonBody(requestParameters);
            var response = await client.ExecuteAsync(request);
            var result = ProcessResponse<ProductionaAppGetDataResponse>(response);

            return result;
        }

        public static async Task<List<T>> GetDataList<T>(string method, Dictionary<string, object> parameters = null)
        {
            var client = InitClient();
            var request = InitRequest(method, parameters, App.Settings.GetLastSyncTime(method));
            var response = await client.ExecuteAsync(request);
            var result = ProcessResponse<WebServicesResponse<T>>(response);

            // A missing list throws but an empty one is returned; ToList copies the items into a
            // new List.
            if (result.List == null)
            {
                throw new Exception($"Ошибка получения данных (GetDataList {method} list == null)");
            }

            return result.List.ToList();
        }

        public static async Task<T> GetDataRow<T>(string method, Dictionary<string, object> parameters = null)
        {
            var client = InitClient();
            var request = InitRequest(method, parameters, App.Settings.GetLastSyncTime(method));
            var response = await client.ExecuteAsync(request);
            // There is no List check here: the deserialized object is returned after
            // ProcessResponse's error checks alone.
            var result = ProcessResponse<T>(response);

            return result;
        }

        public static async Task<List<LongGuid>> SaveOfflineClientLogs(List<OfflineClientLogItem> logs)
        {
            // Logs are always sent with IsCheckout false, and the LongGuid list the service sends
            // back is returned.
            var parameters = new Dictionary<string, object>
            {
                { "IsCheckout" , false },
                { "Logs", logs }
            };
            var client = InitClient();
            var request = InitRequest("SaveOfflineClientLogs", parameters);
            var response = await client.ExecuteAsync(request);
            var result = ProcessResponse<WebServicesResponse<LongGuid>>(response);

            if (result.List == null)
            {
                throw new Exception("Ошибка получения данных (SaveOfflineClientLogs list == null)");
            }

            return result.List.ToList();
        }

        public static async Task<List<LongGuid>> SaveDocuments<T>(string method, T[] documents)
        {
            // Documents go under the key "documents" and are posted to SaveProductionDocuments.
            var parameters = new Dictionary<string, object>
            {
                { "documents", documents }
            };
            var client = InitClient();
            var request = InitRequest("SaveProductionDocuments", parameters);
            var response = await client.ExecuteAsync(request);
            var result = ProcessResponse<WebServicesResponse<LongGuid>>(response);

            if (result.List == null)
            {
                throw new Exception("Ошибка получения данных (SaveProductionDocuments list == null)");
            }

            return result.List.ToList();
        }

        public static async Task<List<DocumentIngredient>> SaveIngredientsInspection<T>(T[] documents)
        {
            // Unlike the other saves, this one sends documents under Data and reads back
            // DocumentIngredient items.
            var parameters = new Dictionary<string, object>
            {
                { "Data", documents }
            };
            var client = InitClient();
            var request = InitRequest("SaveIngredientsInspection", parameters);
            var response = await client.ExecuteAsync(request);
            var result = ProcessResponse<WebServicesResponse<DocumentIngredient>>(response);

            if (result.List == null)
            {
                throw new Exception("Ошибка получения данных (SaveProductionDocuments list == null)");
            }

            return result.List.ToList();
        }

        public static async Task<bool> CloseIngredientInspection(Dictionary<string, object> parameters)
        {
            var client = InitClient();
            var request = InitRequest("CloseIngredientInspection", parameters);
            var response = await client.ExecuteAsync(request);
            var result = ProcessResponse<Data.WebServicesResponse.DefaultWebServicesResponse>(response);

            // A server Error yields false rather than an exception; transport failures still throw
            // from ProcessResponse.
            if (!string.IsNullOrEmpty(result.Error))
            {
                return false;
            }

            return true;
        }

        public static async Task<CheckVersionResponse> CheckVersion(string version, bool forced = false)
        {
            var client = InitClient();
            // Always sends IsProductionApp true together with the given version and Forced flag.
            var parameters = new Dictionary<string, object>()
            {
                { "IsProductionApp", true },
                { "CurrentVersion", version },
                { "Forced", forced }
            };
            var request = InitRequest("CheckVersion", parameters);
            var response = await client.ExecuteAsync(request);
            var result = ProcessResponse<CheckVersionResponse>(response);

            // A non-empty Error throws with the server's message.
            if (!string.IsNullOrEmpty(result.Error))
            {
                throw new Exception(result.Error);
            }

            return result;
        }

        public static async Task<bool> StartIngredientInspection()
        {
            var client = InitClient();
            var request = InitRequest("StartIngredientInspection");
            var response = await client.ExecuteAsync(request);
            var result = ProcessResponse<Data.WebServicesResponse.DefaultWebServicesResponse>(response);

            // A server Error is reported as false, as in CloseIngredientInspection.
            if (!string.IsNullOrEmpty(result.Error))
            {
                return false;
            }

            return true;
        }
    }
}
