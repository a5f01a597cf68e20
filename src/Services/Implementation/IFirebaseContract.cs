/*
 * Loads a tour, broker or broker tour by user id, and the start and end tour parameters for a
 * broker tour, each paired with an int code.
 */
using BaseServices.Models;
using System.Threading.Tasks;

namespace BaseServices.Services.Implementation
{
    public interface IFirebaseContract
    {
        Task<(int, EndTourParameters)> LoadStartEndTourParameters(APIHeader header, BrokerTour brokerTour = null);
        Task<(int, Tour)> GetTourById(APIHeader header, int userId = 0);
        Task<(int, Broker)> GetBrokerById(APIHeader header, int userId = 0);
        Task<(int, BrokerTour)> GetBrokerTourById(APIHeader header, int userId = 0);
    }
}
