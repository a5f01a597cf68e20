/*
 * Sends push notifications by posting a serialized Message to the push service and reporting which
 * recipients failed. Configure overwrites the static BaseAddress and ServerKey that every later
 * send reads. PushNotification gets the raw response body from SendNotification, parses it as
 * FcmResponse and pairs each per-recipient result by index with the message's recipients.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;
using BaseServices.Services.Implementation;
using BaseServices.Models.Firebase;

namespace BaseServices
{
    public static class Firebase
    {
        /// <summary>The push service's base address and server key (settings Firebase:BaseAddress, Firebase:ServerKey).</summary>
        public static string BaseAddress = "https://fcm.googleapis.com";
        public static string ServerKey = "<FCM_SERVER_KEY>";

        /// <summary>
        /// Missing keys leave the current values in place, so the defaults stay until configuration
        /// supplies a value.
        /// </summary>
        public static void Configure(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            BaseAddress = configuration["Firebase:BaseAddress"] ?? BaseAddress;
            ServerKey = configuration["Firebase:ServerKey"] ?? ServerKey;
        }

        #region PushNotification
        /// <summary>
        /// به یا گیرندگان پیام می دهد
        /// </summary>
        /// <param name="message">پیام</param>
        public async static Task<(bool, List<string>)> PushNotification(Message message)
        {
            var response = await SendNotification(message);
            var fcmResponse = JsonConvert.DeserializeObject<BaseServices.Models.Firebase.FcmResponse>(response);

            if (fcmResponse == null)
                return (false, new List<string>());
            // Full delivery returns (true, empty list), for example three RegistrationIds with
            // Success 3, or a Token with Success 1.
            if ((message.RegistrationIds != null && fcmResponse.Success == message.RegistrationIds.Length)
                || (message.Token != null && fcmResponse.Success == 1))
                return (true, new List<string>());
            var failedList = new List<string>(fcmResponse.Failure);
            // The i-th result belongs to the i-th RegistrationId, or to the Token when there are
            // no ids, and results without an Error are skipped. For example, ids a, b, c with an
            // Error only on the second result give ["'b'"].
            for (int i = 0; i < fcmResponse.Results.Count; i++)
            {
                var result = string.Join(",", fcmResponse.Results[i]);
                var failure = JsonConvert.DeserializeObject<FcmFailureResponse>(result);
                if (failure.Error == null)
                    continue;
                failedList.Add("'" + (message.RegistrationIds != null ? message.RegistrationIds[i] : message.Token) + "'");

            }
            // True here means a response was parsed, even when some recipients failed.
            return (true, failedList);
        }

        /// <summary>
        /// پیام ارسال می کند
        /// </summary>
        /// <param name="message">پیام</param>
        async static Task<string> SendNotification(Message message)
        {
            // Without RegistrationIds or Token no request is sent and null is returned.
            if (message.RegistrationIds == null && message.Token == null)
                return null;
            var httpClient = new HttpClient();

            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The header uses the scheme "key" with "=" followed by ServerKey as its parameter.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("key", "=" + ServerKey);

            var data = new StringContent(JsonConvert.SerializeObject(message), Encoding.UTF8, "application/json");

            // The response body is read and returned whatever the HTTP status code is.
            var response = await httpClient.PostAsync(BaseAddress + "/fcm/send", data);


            using (Stream dataStream = await response.Content.ReadAsStreamAsync())
            {
                if (dataStream == null)
                    return null;

                using (var reader = new StreamReader(dataStream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        #endregion
    }
}
