using BaseServices.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BaseServices.Services.Implementation
{
    /// <summary>
    /// The tours of a workspace: a page of tours, deleting and (de)activating one, and the
    /// customers of a tour. Each method returns an error code with its result.
    /// </summary>
    public interface ITourContract
    {
        Task<Either<int, Pagination<TourInfo>>> LoadTour(APIHeader header, TourFilter tourFilter);
        Task<(int ErrorId, object Data)> DeleteTour(APIHeader header, int tourId = 0);
        Task<(int ErrorId, object Data)> ActivationTour(APIHeader header, int tourId = 0, bool activation = false);
        Task<(int, object)> UpdateTourCustomer(APIHeader header, TourCustomer tourCustomer);
        Task<Either<int, List<CustomerInfo>>> LoadTourCustomerInfoList(APIHeader header, int tourId = default(int));
    }
}
