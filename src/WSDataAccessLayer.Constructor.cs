/*
 * Constructs the workspace data-access layer: configuration, codepage, image and email services go
 * to the base class, and the queue and print service are kept in fields. Every service but the
 * first two is optional and may be null.
 */
using BaseServices.Repository.Contract;
using BaseServices.Services;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.Extensions.Configuration;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        public WSDataAccessLayer(IConfiguration configService, ICodepageConvertor codepageService,
            IImgDataAccessLayer imgDataAccessService = null, IEmailSender emailSender = null, IBackgroundTaskQueue backgroundTaskQueue = null,
            ILanlafenPrint printService = null)
            : base(configService, codepageService, imgDataAccessService, emailSender)
        {
            _backgroundTaskQueue = backgroundTaskQueue;
            _printService = printService;
        }

        /// <summary>
        /// Null when no print service was passed to the constructor.
        /// </summary>
        protected readonly ILanlafenPrint _printService;
    }
}
