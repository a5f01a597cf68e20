/*
 * Exposes three authorized POST endpoints under api/notification that each send one Firebase Cloud
 * Messaging data message. Each endpoint wraps a typed model in an FcmPayload tagged with a target
 * application and message type, serializes that payload into the single "fcmPayload" data entry,
 * addresses it to registration tokens and sends it through Firebase.PushNotification.
 * approvedCustomer reads its tokens and customer fields from the request body. startTour and
 * endTour get tokens and tour details from the injected contract's LoadStartEndTourParameters and
 * send only when it returns zero.
 */
using BaseServices.Controllers.Contract;
using BaseServices.Enums;
using BaseServices.Models;
using BaseServices.Models.Firebase;
using BaseServices.Services.Implementation.Utility;
using BaseServices.Util;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BaseServices.Controllers
{
    [Produces("application/json")]
    [Route("api/notification")]
    [ApiController]
    [EnableCors("LanlafenCorsPolicy")]
    public class FirebaseController : ControllerBase, IFirebaseController
    {
        #region Fields
        /// <summary>
        /// Supplies the tour, broker and token data for the tour endpoints; approvedCustomer does
        /// not use it.
        /// </summary>
        private readonly Services.Implementation.IFirebaseContract _firebaseContract;

        #endregion

        public FirebaseController(Services.Implementation.IFirebaseContract firebaseContract)
        {
            _firebaseContract = firebaseContract;
        }

        #region Approved Customer

        [HttpPost("approvedCustomer")]
        [Authorize]
        public async Task<IActionResult> ApprovedCustomer(int serviceCode = 5401, object obj = null)
        {
            try
            {
                // The raw body is serialized back to text and parsed into ApprovedCustomerParams.
                // A null obj or malformed JSON throws here, and the catch block turns that into
                // the 5400 bad request.
                var param = JsonConvert.DeserializeObject<Models.ApprovedCustomerParams>(obj.ToString());

                var FcmData = new ApprovedCustomerFcmModel()
                {
                    CustomerId = param.CustomerId,
                    CustomerName = param.CustomerName
                };

                // The model is serialized into a string inside the payload, and the payload is
                // serialized again for the message. Receivers therefore parse two layers of JSON,
                // and the Type value tells them which model the inner string holds.
                FcmPayload payload = new FcmPayload()
                {
                    ApplicationId = (int)FirebaseApplicationIdType.Client,
                    Type = (int)SendFcmMessageType.ApprovedCustomer,
                    Data = JsonConvert.SerializeObject(FcmData),
                };

                Message message = new Message()
                {
                    RegistrationIds = param.Tokens.ToArray(),
                    Data = new Dictionary<string, string>()
                    {
                        { "fcmPayload", JsonConvert.SerializeObject(payload) }
                    }
                };

                // Any exception from the send, including a null Tokens list in the ToArray call
                // above, is caught below and reported as a bad request.
                await Firebase.PushNotification(message);

                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, true, true));
            }
            catch (Exception e)
            {
                ExceptionHandlerService.PublishError(e , "Error In Push Notification");
                return BadRequest(new WrapperResponse<object>(WrapperErrorCode.InvalidRequest, 5400, true));
            }
        }

        #endregion


        #region Start Tour End Tour

        [Route("startTour")]
        [HttpPost]
        [Authorize]
        public async Task<IActionResult> StartTour(int serviceCode = 5402, [FromBody] BrokerTour brokerTour = null)
        {
            // Header values are read first because the contract lookup needs them, and IsPersian
            // later picks the language of the error response.
            var apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, EndTourParameters parameters) = await _firebaseContract.LoadStartEndTourParameters(apiHeader, brokerTour);
            // Zero is the only success code; any other value skips the send and becomes part of
            // the error code.
            if (responseCode == 0)
            {
                var FcmData = new StartTourFcmModel()
                {
                    tour = parameters.Tour,
                    broker = parameters.Broker,
                    brokerTour = parameters.BrokerTour
                };

                // Both tour endpoints target the Financial application, while approvedCustomer
                // targets Client.
                FcmPayload payload = new FcmPayload()
                {
                    ApplicationId = (int)FirebaseApplicationIdType.Financial,
                    Type = (int)SendFcmMessageType.Tour,
                    Data = JsonConvert.SerializeObject(FcmData),
                };

                Message message = new Message()
                {
                    RegistrationIds = parameters.Tokens.ToArray(),
                    Data = new Dictionary<string, string>()
                    {
                        { "fcmPayload", JsonConvert.SerializeObject(payload) }
                    }
                };

                // This method has no try/catch, so an exception from the lookup or the send leaves
                // the action unhandled here.
                await Firebase.PushNotification(message);

                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, true, true));
            }
            else
            {
                // The service code and the contract's result are joined with a hyphen, for example
                // 5402 and 3 give "5402-3".
                string errorCode = $"{serviceCode}-{responseCode}";
                return BadRequest(new WrapperResponse<object>(ServiceCode.FIREBASE, errorCode, apiHeader.IsPersian));
            }
        }



        [Route("endTour")]
        [HttpPost]
        [Authorize]
        public async Task<IActionResult> EndTour(int serviceCode = 5403, [FromBody] BrokerTour brokerTour = null)
        {
            var apiHeader = APIService.ExtractAPIHeader(Request);
            (int responseCode, EndTourParameters parameters) = await _firebaseContract.LoadStartEndTourParameters(apiHeader, brokerTour);
            if (responseCode == 0)
            {
                // Only the model type here and the EndTour message type below separate this
                // endpoint from StartTour; the lookup, addressing and error handling are the same.
                var FcmData = new EndTourFcmModel()
                {
                    tour = parameters.Tour,
                    broker = parameters.Broker,
                    brokerTour = parameters.BrokerTour
                };

                FcmPayload payload = new FcmPayload()
                {
                    ApplicationId = (int)FirebaseApplicationIdType.Financial,
                    Type = (int)SendFcmMessageType.EndTour,
                    Data = JsonConvert.SerializeObject(FcmData),
                };

                Message message = new Message()
                {
                    RegistrationIds = parameters.Tokens.ToArray(),
                    Data = new Dictionary<string, string>()
                    {
                        { "fcmPayload", JsonConvert.SerializeObject(payload) }
                    }
                };

                await Firebase.PushNotification(message);

                return new ObjectResult(new WrapperResponse<object>(WrapperSuccessfulCode.SuccessfulOperation, true, true));
            }
            else
            {
                // For example, a contract result of 7 with the default service code gives
                // "5403-7".
                string errorCode = $"{serviceCode}-{responseCode}";
                return BadRequest(new WrapperResponse<object>(ServiceCode.FIREBASE, errorCode, apiHeader.IsPersian));
            }

        }

        #endregion

    }
}
