using System;
using System.Threading.Tasks;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using BaseServices.Util;
using Dapper;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.Extensions.Configuration;

namespace BaseServices.Services.Implementation
{
    /// <summary>
    /// What the tour messages of api/notification carry: the broker tour, its tour and broker from
    /// the workspace's database, and the push tokens of the tour owner's devices from __Sys__.
    /// Each method returns 0 with its result, or an error code: -1 the workspace is unknown,
    /// 1 no such broker tour, 2 no such tour, 3 no such broker, 4 a database error.
    /// </summary>
    public class FirebaseRepository : SysDataAccessLayer, IFirebaseContract
    {
        public FirebaseRepository(IConfiguration configuration, ICodepageConvertor codepageConvertor,
            IImgDataAccessLayer imgDataAccessLayer, IEmailSender emailSender) :
            base(configuration, codepageConvertor, imgDataAccessLayer, emailSender)
        {
        }

        public async Task<(int, EndTourParameters)> LoadStartEndTourParameters(APIHeader header, BrokerTour brokerTour = null)
        {
            var (code, storedBrokerTour) = await GetBrokerTourById(header, brokerTour?.Id ?? 0);
            if (code != 0)
                return (code, null);
            var (tourCode, tour) = await GetTourById(header, storedBrokerTour.TourId);
            if (tourCode != 0)
                return (tourCode, null);
            var (brokerCode, broker) = await GetBrokerById(header, storedBrokerTour.BrokerId);
            if (brokerCode != 0)
                return (brokerCode, null);
            try
            {
                return (0, new EndTourParameters
                {
                    Tour = tour,
                    Broker = broker,
                    BrokerTour = storedBrokerTour,
                    Tokens = GetListOfFCMToken(tour.UserId)
                });
            }
            catch (Exception e)
            {
                ExceptionHandlerService.PublishError(e, "__FCMUserToken__");
                return (4, null);
            }
        }

        public Task<(int, Tour)> GetTourById(APIHeader header, int userId = 0) =>
            ReadById<Tour>(header, "SELECT * FROM __Android__Tour__ WHERE Id = @id AND FPId = @fpId", userId, 2);

        public Task<(int, Broker)> GetBrokerById(APIHeader header, int userId = 0) =>
            ReadById<Broker>(header, "SELECT * FROM __Broker__ WHERE Id = @id AND FPId = @fpId", userId, 3);

        public Task<(int, BrokerTour)> GetBrokerTourById(APIHeader header, int userId = 0) =>
            ReadById<BrokerTour>(header, "SELECT * FROM __Android__BrokerTour__ WHERE Id = @id AND FPId = @fpId", userId, 1);

        /// <summary>One row of the caller's workspace and fiscal period by its Id, its text converted from the code page.</summary>
        private async Task<(int, T)> ReadById<T>(APIHeader header, string sql, int id, int notFound)
        {
            var ws = GetWorkspaceInfo(header.WSId, out _);
            if (ws == null)
                return (-1, default);
            try
            {
                using var connection = GetConnection(ws);
                var row = await connection.QueryFirstOrDefaultAsync<T>(sql, new { id, fpId = header.FPId });
                return row == null ? (notFound, default) : (0, CodePageReflection<T>.fromTadbir(_codepageService, row));
            }
            catch (Exception e)
            {
                ExceptionHandlerService.PublishError(e, sql);
                return (4, default);
            }
        }
    }
}
