using System.Collections.Generic;
using Newtonsoft.Json;

namespace BaseServices.Models.Firebase
{
    /// <summary>
    /// A send request of the push service's legacy HTTP API: to several devices
    /// (registration_ids) or to one (to), with a data payload of string pairs.
    /// </summary>
    public class Message
    {
        [JsonProperty("registration_ids", NullValueHandling = NullValueHandling.Ignore)]
        public string[] RegistrationIds { get; set; }

        [JsonProperty("to", NullValueHandling = NullValueHandling.Ignore)]
        public string Token { get; set; }

        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Data { get; set; }
    }

    /// <summary>The app-level message carried as JSON text in Data["fcmPayload"].</summary>
    public class FcmPayload
    {
        /// <summary>The app it is meant for: FirebaseApplicationIdType (or the broker app).</summary>
        [JsonProperty("applicationId")]
        public int ApplicationId { get; set; }

        /// <summary>What happened: SendFcmMessageType.</summary>
        [JsonProperty("type")]
        public int Type { get; set; }

        /// <summary>The event's model as JSON text.</summary>
        [JsonProperty("data")]
        public string Data { get; set; }
    }

    /// <summary>The push service's answer: counts, and one result per recipient in order.</summary>
    public class FcmResponse
    {
        [JsonProperty("success")]
        public int Success { get; set; }

        [JsonProperty("failure")]
        public int Failure { get; set; }

        /// <summary>Each is {"message_id": ...} or {"error": ...}.</summary>
        [JsonProperty("results")]
        public List<object> Results { get; set; }
    }

    /// <summary>One recipient's result read for its error, e.g. NotRegistered.</summary>
    public class FcmFailureResponse
    {
        [JsonProperty("error")]
        public string Error { get; set; }
    }

    public class StartTourFcmModel
    {
        public Tour tour { get; set; }
        public Broker broker { get; set; }
        public BrokerTour brokerTour { get; set; }
    }

    public class EndTourFcmModel
    {
        public Tour tour { get; set; }
        public Broker broker { get; set; }
        public BrokerTour brokerTour { get; set; }
    }

    /// <summary>The mobile app a message is for.</summary>
    public enum FirebaseApplicationIdType
    {
        Client,
        Financial
    }

    /// <summary>The kind of event a message tells of.</summary>
    public enum SendFcmMessageType
    {
        ApprovedCustomer,
        Tour,
        EndTour
    }
}
