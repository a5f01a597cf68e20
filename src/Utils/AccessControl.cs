/*
 * Acts as an MVC action filter that decides, before an action runs, whether the caller may
 * proceed. It reads the user id from the request header, asks the system data layer which
 * subsystems (inventory, sales/purchase) the user has, and then checks the VIEW right on the
 * configured form of the chosen subsystem. Any failure sets a 403 result and stops the action;
 * only after access passes is the model state checked, so an unauthorized request with an invalid
 * body gets 403, not 400.
 */
using BaseServices.Enums;
using BaseServices.Filters;
using BaseServices.Models;
using BaseServices.Repository.Contract;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;

namespace BaseServices.Utils
{
    /// <summary>
    /// بررسی لیست دسترسی سیستم ها و فرمهای مجازی
    /// </summary>
    public class AccessControl : Attribute, IActionFilter
    {
        private readonly ISysDataAccessLayer _sysDataAccessLayer;

        private readonly IWSDataAccessLayer _wSDataAccessLayer;
        public FormId InventoryFormId { get; set; }
        public FormId SalesPurchaseFormId { get; set; }
        public bool IsVal { get; set; }

        /// <summary>
        /// A form id left at NONE skips the per-form right check for that subsystem, so only
        /// subsystem membership is then required.
        /// </summary>
        public AccessControl(ISysDataAccessLayer sysDataAccessLayer, IWSDataAccessLayer wSDataAccessLayer,
            FormId invFormId = FormId.NONE, FormId spFormId = FormId.NONE, bool isVal = false)
        {
            _sysDataAccessLayer = sysDataAccessLayer;
            _wSDataAccessLayer = wSDataAccessLayer;
            IsVal = isVal;
            InventoryFormId = invFormId;
            SalesPurchaseFormId = spFormId;
        }

        public void OnActionExecuting(ActionExecutingContext context)
        {
            APIHeader header = APIService.ExtractAPIHeader(context.HttpContext.Request);

            bool hasInventory = _sysDataAccessLayer.CheckSubSystem(SubSystems.INVENTORY_SYS, header.UserId);
            bool hasSalesPurchase = _sysDataAccessLayer.CheckSubSystem(SubSystems.SALESPURCHASE_SYS, header.UserId);

            // In this mode only the inventory subsystem counts: a user who has sales/purchase but
            // not inventory is rejected.
            if (IsVal)
            {
                if (hasInventory)
                {
                    if (InventoryFormId != FormId.NONE && !_sysDataAccessLayer.SEC_GetRight(SubSystems.INVENTORY_SYS, InventoryFormId, AccessRightPos.VIEW_POS, header.UserId))
                    {
                        context.Result = new ObjectResult("Forbidden") { StatusCode = 403, Value = "کاربر جاری به این گزارش دسترسی ندارد !" };
                        return;
                    }
                }
                else
                {
                    context.Result = new ObjectResult("Forbidden") { StatusCode = 403, Value = "کاربر جاری به این گزارش دسترسی ندارد !" };
                    return;
                }
            }
            else if (hasInventory && hasSalesPurchase || hasInventory)
            {


                if (InventoryFormId != FormId.NONE && (_sysDataAccessLayer.SEC_GetRight(SubSystems.INVENTORY_SYS, InventoryFormId, AccessRightPos.VIEW_POS, header.UserId) == false))
                {
                    context.Result = new ObjectResult("Forbidden") { StatusCode = 403, Value = "کاربر جاری به این گزارش دسترسی ندارد !" };
                    return;
                }
            }
            else if (hasSalesPurchase)
            {
                if (SalesPurchaseFormId != FormId.NONE && (_sysDataAccessLayer.SEC_GetRight(SubSystems.SALESPURCHASE_SYS, SalesPurchaseFormId, AccessRightPos.VIEW_POS, header.UserId) == false))
                {
                    context.Result = new ObjectResult("Forbidden") { StatusCode = 403, Value = "کاربر جاری به این گزارش دسترسی ندارد !" };
                    return;
                }
            }
            else
            {
                context.Result = new ObjectResult("Forbidden") { StatusCode = 403, Value = "کاربر جاری به این گزارش دسترسی ندارد !" };
                return;
            }

            // Runs only after the access checks pass, turning invalid model binding into a 400
            // wrapped error response.
            if (!context.ModelState.IsValid)
            {
                context.Result = new BadRequestObjectResult(new WrapperResponse
                <object>(WrapperErrorCode.InvalidRequest, 0, true) { });

                return;
            }
        }

        /// <summary>
        /// Nothing happens after the action runs.
        /// </summary>
        public void OnActionExecuted(ActionExecutedContext context)
        {
        }
    }
}
