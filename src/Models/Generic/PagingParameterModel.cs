/*
 * Holds paging data: PagingParameterModel carries a requested page number and size, and
 * PaginationMetadata carries counts and previous/next flags for a page.
 */
using Microsoft.AspNetCore.Mvc;

namespace BaseServices.Models.Generic
{
    public class PaginationMetadata
    {
        public int totalCount { get; set; }
        public int pageSize { get; set; }
        public int currentPage { get; set; }
        public int totalPages { get; set; }
        public bool hasPreviousPage { get; set; }
        public bool hasNextPage { get; set; }
    }

    public class PagingParameterModel
    {
        const int MaxPageSize = 1000;
        public int PageNumber { get; set; } = 1;
        public int PageSize
        {
            get
            {
                return _pageSize;
            }
            set
            {
                // Caps requests above 1000 at 1000, so 5000 becomes 1000; zero and negative
                // values, including the -1 default, pass through unchanged.
                _pageSize = (value > MaxPageSize) ? MaxPageSize : value;
            }
        }
        private int _pageSize { get; set; } = -1;
    }
}
