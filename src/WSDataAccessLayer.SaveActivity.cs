/*
 * Creates a workflow activity by serializing the model into a stored procedure call. It returns a
 * status code paired with either the new instance id or a message. The overload without a
 * connection opens one and disposes it around the overload that takes a connection. Form workflows
 * are first checked for a duplicate name. The insert and the work items added on success run under
 * one transaction.
 */
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Newtonsoft.Json;
using MinoTo;

namespace BaseServices
{
    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        #region Workflow

        #region WorkFlow

        public async Task<Tuple<int, string>> SaveActivityAsync(int userId, WFActivityNewModel model)
        {
            // The connection is disposed when this method returns, after the awaited save has
            // completed.
            using var connection = await GetConnectionAsync();

            return await SaveActivityAsync(userId, connection, model);
        }

        public async Task<Tuple<int, string>> SaveActivityAsync(int userId, SqlConnection connection, WFActivityNewModel model)
        {
            try
            {
                if (model.WFDefSysName == SysWorkflows.Form)
                {
                    // This check runs before the transaction begins, so a duplicate Form name
                    // returns -1 without starting one.
                    var checkFormNameResult = await CheckIsFormWorkflowNameDulpicateAsync(connection, null, model.WFAppName);

                    if (checkFormNameResult.Item1 == -1)
                        return new Tuple<int, string>(-1, checkFormNameResult.Item2);
                }

                using var transaction = connection.BeginTransaction();

                // A CreatePersonId of -1 stands for the caller, so with userId 7 the creator sent
                // is 7; any other value is passed unchanged.
                var createPersonId = model.CreatePersonId == -1 ? userId : model.CreatePersonId;

                // Set before serialization so the JSON sent to the procedure carries the
                // timestamp.
                model.CreationDate = DateTime.Now;

                var pArgs = new
                {
                    model = JsonConvert.SerializeObject(model),
                    userId = createPersonId
                };

                var Status = await connection
                    .ExecuteAndReturnStateAsync("SP_WFCreateActivity", pArgs, transaction);

                // The output parameter may be null, which the returns below turn into the string
                // "-1".
                var WFInstID = connection.GetDbOutputParameter("WFInstID");

                if (Status == 1)
                {
                    // Work items are tagged with userId, not the resolved creator, and are added
                    // before the commit.
                    AddWorkItems(connection, WFInstID, (int)WFDefinitionType.Activity, userId);
                    transaction.Commit();
                }
                else if (Status == -1)
                    transaction.Rollback();

                // A status of 1 for a workflow kind outside these cases, or any status other than
                // 1, -1 or -2, reaches the final failure return.
                if (Status == 1)
                {
                    switch (model.WFDefSysName)
                    {
                        case SysWorkflows.BpmReport:
                            return new Tuple<int, string>(1, (WFInstID ?? -1).ToString());
                        case SysWorkflows.Manual:
                        case SysWorkflows.Record:
                        case SysWorkflows.Form:
                            return new Tuple<int, string>(1, (WFInstID ?? -1).ToString());
                    }
                }
                else if (Status == -1)
                {
                    return new Tuple<int, string>(-1, GlobalResources.OperationFailed);
                }
                else if (Status == -2)
                {
                    return new Tuple<int, string>(-2, WorkflowExceptionHelper.GetException(WorkflowErrorCode.WorkflowExists));
                }
            }
            catch (Exception ex)
            {
                // Only WorkflowException gets its own handling; any other exception is swallowed
                // and ends in the generic failure below.
                if (ex is WorkflowException workflowException)
                    return await HandleWorkflowException(userId, connection, model, workflowException);
            }

            return new Tuple<int, string>(-1, GlobalResources.OperationFailed);
        }

        #endregion

        #endregion
    }
}
