/*
 * Declares the single workspace action, which takes a session Guid, workspaceId and fpId and
 * returns synchronously.
 */
using System;
using Microsoft.AspNetCore.Mvc;

namespace BaseServices.Controllers.Contract {
    interface IWorkSpaceController {
        IActionResult SelectWorkSpace(int serviceCode = 6000, Guid sessionId = default(Guid), int workspaceId = 0, int fpId = 0);
    }
}
