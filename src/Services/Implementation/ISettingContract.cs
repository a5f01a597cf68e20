using BaseServices.Models;
using System.Threading.Tasks;

namespace BaseServices.Services.Implementation
{
    /// <summary>
    /// A workspace's options, rights, account access of a group, code lengths and users. Each
    /// method returns an error code with its result.
    /// </summary>
    public interface ISettingContract
    {
        Task<(int, object)> AppOptions(APIHeader header, string joinedOptionId);
        Task<(int, object)> OptionsPagination(APIHeader header, string sDate, string eDate, int pageNumber);
        Task<(int, object)> RightsPagination(APIHeader header);
        Task<(int, object)> AppRights(APIHeader header, string joinedSubSystemId, string joinedFormId);
        Task<(int, object)> GetGrpAccAccess(APIHeader header);
        Task<(int, object)> GetCodeLength(APIHeader header);
        Task<(int, object)> GetAllUser(APIHeader header);
    }
}
