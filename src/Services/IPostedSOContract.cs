/*
 * A single contract returns a page of posted sales orders for a header and filter, paired with an
 * integer error index.
 */
using BaseServices.Enums;

using BaseServices.Models;
using System.Threading.Tasks;

namespace BaseServices.Services
{
    public interface IPostedSOContract
    {
        Task<(int ErrIndex, PostedDoc<System.Collections.Generic.List<PostedDocInfo>> postedSO)> GetPostedSOPagination(APIHeader header, PostedFilter postedFilter);
    }
    
}
