using System.Threading.Tasks;
using BaseServices.Models;
using Microsoft.AspNetCore.Mvc;

namespace BaseServices.Controllers.Contract
{
    /// <summary>
    /// api/notification: push messages to the mobile apps (FirebaseController).
    /// </summary>
    interface IFirebaseController
    {
        Task<IActionResult> ApprovedCustomer(int serviceCode, object obj);
        Task<IActionResult> StartTour(int serviceCode, BrokerTour brokerTour);
        Task<IActionResult> EndTour(int serviceCode, BrokerTour brokerTour);
    }
}
