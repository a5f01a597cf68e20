/*
 * Contract for a broker's tour work: loading tours and visit info, rejecting a visit, setting its
 * location, validating it before sending, and checking whether a tour is done.
 */
using BaseServices.Enums;
using BaseServices.Models;
using System.Threading.Tasks;

namespace BaseServices.Services.Implementation
{
    public interface IBrokerContract
    {
        /// <summary>
        /// Defaults status to BrokerTourStatus.NONE, which is -1. A call giving only the header and
        /// ids fits both overloads, so the last argument must be passed to choose one.
        /// </summary>
        Task<Either<int, BrokerTourInfo>> LoadBrokerTourInfo(APIHeader header, int brokerId = 0, int brokerTourId = 0, int status = (int)BrokerTourStatus.NONE);
        Task<(int,object)> LoadBrokerTourInfo(APIHeader header, int brokerId = 0, int brokerTourId = 0, TourVisitFilter tourVisitFilter = null);
        Task<(int,object)> RejectTourVisit(APIHeader header, TourVisit tourVisit = null);
        Task<(int, object)> LoadBrokerTour(APIHeader header, int brokerId = 0);
        Task<(int, object)> setTourVisitLocation(APIHeader header, TourVisitLocation tourVisitLocation = null);
        Task<(int, object)> ValidationTourVisitBeforeSending(APIHeader header, int tourVisitId = 0);
        Task<(int, object)> IsTourDone(APIHeader header, int brokerTourId);
    }
}
