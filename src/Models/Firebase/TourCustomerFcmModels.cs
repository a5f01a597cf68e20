namespace BaseServices.Models.Firebase
{
    /// <summary>
    /// Sent to a broker's devices when a customer is added to (or made active on) a tour of one of
    /// the broker's open broker tours: the broker tour, the tour's name and the customer's details.
    /// </summary>
    public class AddTourCustomerFcmModel
    {
        public int brokerTourId { get; set; }
        public int brokerTourStatus { get; set; }
        public string tourName { get; set; }
        public CustomerInfo customerInfo { get; set; }
    }

    /// <summary>
    /// Sent to a broker's devices when a customer is made inactive on a tour and the customer's
    /// visit (tourVisitId) is removed from the broker tour.
    /// </summary>
    public class InactiveTourCustomerFcmModel
    {
        public int brokerTourId { get; set; }
        public int brokerTourStatus { get; set; }
        public string customerName { get; set; }
        public string tourName { get; set; }
        public int tourId { get; set; }
        public int customerId { get; set; }
        public int tourVisitId { get; set; }
    }
}
