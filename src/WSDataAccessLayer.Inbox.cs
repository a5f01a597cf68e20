/*
 * Creates a workflow activity, or publishes an existing draft, from a WFAddToInboxParam on the
 * given connection. When DraftId is zero it takes a new id and the next ANo; otherwise it reuses
 * the draft's. It then checks subject and content and expands the receivers into work items:
 * listed users first, then members of listed groups who are not already present. After that it
 * inserts or updates the __WFActivity__ row, writes one __WFWorkItem__ row per work item, copies
 * or moves appendices, and for new activities stores the attached forms with their arguments. The
 * validation returns come before any statement this method itself writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Linq;

using Dapper;

using MinoTo;
using BaseServices.Models;
using BaseServices.Repository.Contract;

namespace BaseServices
{

    public partial class WSDataAccessLayer : SysDataAccessLayer, IWSDataAccessLayer
    {
        /// <summary>
        /// Returns (activity id, null) on success, or (0, message) when validation fails; callers
        /// tell the two cases apart by Item1 being zero.
        /// </summary>
        public async Task<System.Tuple<int, string>> AddToInboxAsync(IDbConnection connection, int userId, WFAddToInboxParam model)
        {
            // رزرو شماره کارتابل
            int DraftId = model.DraftId == 0 ? (await _ReserverNextActivityId(connection, userId)).Item1 : model.DraftId;

            // شماره نامه
            int ANo;
            // A new activity gets one more than the largest ANo in the table. For example, a
            // current maximum of 41 gives 42, and an empty table gives COALESCE 0 and so 1. A
            // draft keeps the number stored on its own row.
            if (model.DraftId == 0)
            {
                ANo = 1 + await connection.QueryFirstAsync<int>("SELECT COALESCE(MAX(ANo), 0) FROM __WFActivity__");
            }
            else
            {
                ANo = await connection.QueryFirstAsync<int>($"SELECT ANo FROM __WFActivity__ WHERE Id = {model.DraftId}");
            }
            
            // Only Item1 of the lookup is used. The sender's converted name is reused as FromName,
            // as SenderName and as UserName on attached forms.
            var sender = (await GetUserOrGroupInfoAsync(userId)).Item1;
            sender.Name = _codepageService.toLanlafen(sender.Name);

            // Subject and Content must not be null, because Trim is called on them. Trimming
            // before the checks below means a subject or content of only spaces counts as empty
            // and is rejected.
            model.Subject = _codepageService.toLanlafen(model.Subject.Trim());
            model.Content = _codepageService.toLanlafen(model.Content.Trim());

            if (string.IsNullOrEmpty(model.Subject))
                return new Tuple<int, string>(0, "لطفا موضوع را وارد کنید.");
            if (string.IsNullOrEmpty(model.Content))
                return new Tuple<int, string>(0, "لطفا پاراف متنی را وارد کنید.");

            // Display lists of direct and indirect receiver names joined with "، ". They are
            // stored on the activity row only, while the work items hold the per-user data.
            string Receivers = "";
            string CCReceivers = "";
            bool hasDirectReceiver = false;

            // گیرنده های مستقیم
            List<WFWorkItem> workItems = new List<WFWorkItem>();
            // Work item ids run 1, 2, 3… in the order items are added, and they are unique only
            // within this activity.
            int workItemId = 0;
            
            // The first pass handles only individual users, so that a user named directly keeps
            // their own RcvType and a GroupId of 0 even if a listed group also contains them.
            foreach (var receiver in model.Receivers)
            {
                // گروه - کاربر
                var userGroup = (await GetUserOrGroupInfoAsync(receiver.UserId)).Item1;
                // A user listed twice is added once, and the RcvType of the first occurrence wins.
                // Later duplicates are not added to the name lists either.
                if (!userGroup.IsGroup && workItems.Where(w => w.ReceiverId == receiver.UserId).FirstOrDefault() == null)
                {
                    var receiverName = _codepageService.toLanlafen(userGroup.Name);
                    // The integer from the request is cast straight to the enum. A value other
                    // than Direct or Indirect still creates a work item but appears in neither
                    // name list and does not count as a direct receiver.
                    var rcvType = (ActivityRcvType)receiver.RcvType;
                    if (rcvType == ActivityRcvType.Direct)
                        hasDirectReceiver = true;
                    // The counter is only advanced when an item is actually added, so ids stay
                    // contiguous.
                    workItemId++;
                    workItems.Add(new WFWorkItem
                    {
                        Id = workItemId,
                        ReceiverId = receiver.UserId,
                        ReceiverName = receiverName,
                        GroupId = 0,
                        GroupName = "",
                        RcvType = rcvType,
                        Status = receiver.UserId == userId
                    });

                    // Direct and Indirect are checked separately, so each receiver lands in at
                    // most one of the two display strings.
                    if (rcvType == ActivityRcvType.Direct)
                    {
                        if (Receivers != "")
                            Receivers += "، ";
                        Receivers += receiverName;
                    }

                    if (rcvType == ActivityRcvType.Indirect)
                    {
                        if (CCReceivers != "")
                            CCReceivers += "، ";
                        CCReceivers += receiverName;
                    }
                }
            }

            // گیرنده های مستقیم و غیر مستقیم
            foreach (var receiver in model.Receivers)
            {
                // گروه
                var group = (await GetUserOrGroupInfoAsync(receiver.UserId)).Item1;
                // The second pass handles groups. The group's name goes into the display lists,
                // and each member becomes a work item tagged with the group's id and name. For
                // example, receivers [user 7 Direct, group 3 Indirect with members 7 and 9] give
                // work items 1 = user 7 Direct with group 0, and 2 = user 9 Indirect with group 3.
                if (group.IsGroup)
                {
                    var groupName = _codepageService.toLanlafen(group.Name);
                    var rcvType = (ActivityRcvType)receiver.RcvType;
                    if (rcvType == ActivityRcvType.Direct)
                        hasDirectReceiver = true;

                    if (rcvType == ActivityRcvType.Direct)
                    {
                        if (Receivers != "")
                            Receivers += "، ";
                        Receivers += groupName;
                    }

                    if (rcvType == ActivityRcvType.Indirect)
                    {
                        if (CCReceivers != "")
                            CCReceivers += "، ";
                        CCReceivers += groupName;
                    }

                    // کاربران - گیرنده اعضای گروه
                    // در صورتی که کاربران زیر مجموعه گروه در گیرنده گروه نباشند گیرنده به صورت کاربر ایجاد می شوند
                    var users = (await GetGroupUsersAsync(receiver.UserId)).Item1;
                    // Members already present, whether listed directly or through an earlier
                    // group, are skipped. A user in two listed groups is therefore credited to the
                    // first group only.
                    foreach (LanlafenUserGroup user in users)
                    {
                        if (workItems.Where(w => w.ReceiverId == user.Id).FirstOrDefault() == null)
                        {
                            workItemId++;
                            workItems.Add(new WFWorkItem
                            {
                                Id = workItemId,
                                ReceiverId = user.Id,
                                ReceiverName = _codepageService.toLanlafen(user.Name),
                                GroupId = group.Id,
                                GroupName = groupName,
                                RcvType = rcvType,
                                Status = receiver.UserId == userId
                            });
                        }
                    }
                }
            }

            // A draft may be saved with no direct receiver, but publishing needs at least one,
            // either a user or a group.
            if (!model.Draft && !hasDirectReceiver)
                return new Tuple<int, string>(0, "حداقل یک گیرنده مستقیم را مشخص کنید.");

            // Used only by the INSERT branch; the UPDATE branch below writes Published = 1
            // whatever model.Draft holds.
            int Published = !model.Draft ? 1 : 0;
            // A new activity is inserted with the id chosen above. A draft is updated in place,
            // and that update leaves FromId, SenderId, ANo, RefId and RefType as stored. In both
            // branches the DATEADD/DATEDIFF expression stores today's date at midnight, with the
            // time kept separately. SeqNumber becomes the table maximum plus one, so a published
            // draft moves to the end of the sequence.
            string query = model.DraftId == 0 ? $@"
                INSERT INTO __WFActivity__
                (
                    Id,
                    ANo,
                    ADate,
                    ATime,
                    FromId,
                    FromName,
                    SenderId,
                    SenderName,
                    Receivers,
                    CCReceivers,
                    TypeId,
                    Subject,
                    Content,
                    RefId,
                    RefType,
                    Priority,
                    Secret,
                    Published,
                    Archived,
                    OpStatus,
                    SeqNumber,
                    CDate,
                    CTime
                )
                VALUES
                (
                    {DraftId}, -- Id
                    {ANo}, -- ANo
                    DATEADD(dd, DATEDIFF(dd, 0, GETDATE()), 0), -- ADate
                    CAST(GETDATE() AS TIME), -- ATime
                    {userId}, -- FromId
                    @SenderName, --FromName
                    {userId}, --SenderId
                    @SenderName, --SenderName
                    @Receivers, --Receivers
                    @CCReceivers, --CCReceivers
                    {model.TypeId}, --TypeId
                    @Subject, --Subject
                    @Content, --Content
                    {model.RefId}, --RefId
                    {model.RefType}, --RefType
                    {model.Priority}, --Priority
                    {(model.Secret ? 1 : 0)}, --Secret
                    {Published}, --Published
                    0, --Archived
                    1, --OpStatus
                    (COALESCE((SELECT MAX(SeqNumber) FROM __WFActivity__), 0) + 1), --SeqNumber
                    DATEADD(dd, DATEDIFF(dd, 0, GETDATE()), 0), --CDate
                    CAST(GETDATE() AS TIME)-- CTime
                )" : $@"
                UPDATE __WFActivity__ 
                SET 
                    ADate = DATEADD(dd, DATEDIFF(dd, 0, GETDATE()), 0),
                    ATime = CAST(GETDATE() AS TIME),
                    Receivers = @Receivers,
                    CCReceivers = @CCReceivers,
                    TypeId = {model.TypeId},
                    Subject = @Subject,
                    Content = @Content,
                    Priority = {model.Priority},
                    Secret = {(model.Secret ? 1 : 0)},
                    Published = 1,
                    SeqNumber = (COALESCE((SELECT MAX(SeqNumber) FROM __WFActivity__), 0) + 1)
                WHERE
                    Id = {model.DraftId}
            ";

            // Text values go in as Dapper parameters. A null sender name is stored as an empty
            // string.
            await connection.ExecuteAsync(query, new
            {
                SenderName = sender.Name ?? "",
                Receivers,
                CCReceivers,
                Subject = model.Subject,
                Content = model.Content
            });

            // گیرنده ها
            foreach (var workItem in workItems)
            {
                // Each work item is linked to the activity by DraftId and starts with OpStatus 1,
                // FolderId 0 and LastVisitedOperationId 0.
                query = $@"
                    INSERT INTO __WFWorkItem__
                    (
                        ActivityId,
                        Id,
                        ReceiverId,
                        ReceiverName,
                        GroupId,
                        GroupName,
                        RcvType,
                        Status,
                        OpStatus,
                        FolderId,
                        LastVisitedOperationId
                    )
                    VALUES
                    (
                        {DraftId}, --ActivityId
                        {workItem.Id}, --Id
                        {workItem.ReceiverId}, --ReceiverId
                        @ReceiverName, --ReceiverName
                        {workItem.GroupId}, --GroupId
                        @GroupName, --GroupName
                        {(int)workItem.RcvType}, --RcvType
                        {(workItem.Status ? 1 : 0)}, --Status
                        1, --OpStatus
                        0, --FolderId
                        0-- LastVisitedOperationId
                    )
                ";

                // Null names are stored as empty strings. GroupName is already "" for directly
                // listed users.
                await connection.ExecuteAsync(query, new
                {
                    ReceiverName = workItem.ReceiverName ?? "",
                    GroupName = workItem.GroupName ?? ""
                });
            }

            // انتخاب زیر پیوست ها
            if (model.Appendices != null && model.Appendices.Count > 0)
            {
                // زیر پیوست های جدید
                string newAppendices = "";
                // One counter numbers both copied and moved appendices for this activity, starting
                // at 1. Negative entries in Appendices name appendices of the referenced object
                // (RefId) to copy. Positive entries name unattached uploads to move. For example,
                // [-4, 5, -2] with RefId 30 copies ids 2 and 4 of object 30 as 1 and 2, then moves
                // 5 as 3.
                int newAppendixId = 0;

                // زیر پیوست های جاری
                if (model.RefId != 0)
                {
                    // Negative ids are only handled when RefId is non-zero. With RefId 0 they are
                    // ignored.
                    foreach (int refId in model.Appendices)
                    {
                        if (refId < 0)
                        {
                            if (newAppendices != "")
                                newAppendices += ", ";
                            // The sign is dropped to get the stored appendix id, and the ids are
                            // built into a comma list for the IN clause.
                            newAppendices += (-refId).ToString();
                        }
                    }

                    if (!string.IsNullOrEmpty(newAppendices))
                    {
                        // Only ids that exist on the referenced object are copied, in ascending Id
                        // order, which fixes the new numbering.
                        var appendices =
                            new List<BinAppendix>(
                                await connection.QueryAsync<BinAppendix>
                                (
                                    $@"
                                        SELECT *
                                        FROM __BinAppendix__
                                        WHERE SysId = 155 AND FormId = 2 AND ObjectId = {model.RefId} AND ObjectFPId = 0 AND Id IN ({newAppendices})
                                        ORDER BY Id
                                    "
                                )
                            );

                        foreach (var appendix in appendices)
                        {
                            newAppendixId++;
                            // INSERT…SELECT duplicates the source row and replaces only ObjectId
                            // with the activity id and Id with the new number. The original
                            // appendix stays attached to the referenced object.
                            await connection.ExecuteAsync(
                            $@"
                                INSERT INTO __BinAppendix__
                                (
                                    SysId,
                                    FormId,
                                    SubFormId,
                                    ObjectId,
                                    ObjectFPId,
                                    Id,
                                    ImageId,
                                    ImageGuid,
                                    FileName,
                                    Ext,
                                    Title,
                                    IDesc,
                                    UserId,
                                    UserName,
                                    AuthorizedViewUserId,
                                    OldAppendixNo,
                                    IDate,
                                    ITime
                                )
                                
                                SELECT [SysId], [FormId], [SubFormId], {DraftId}, [ObjectFPId], {newAppendixId}, [ImageId], [ImageGuid], [FileName], [Ext], [Title], [IDesc], [UserId], [UserName], [AuthorizedViewUserId], [OldAppendixNo], [IDate], [ITime] FROM __BinAppendix__
                                WHERE SysId = 155 AND FormId = 2 AND ObjectId = {model.RefId} AND ObjectFPId = 0 AND Id = {appendix.Id}
                            ");
                        }
                    }

                    // Cleared so the same string can collect the positive ids below.
                    newAppendices = "";
                }

                foreach (int appendixId in model.Appendices)
                {
                    if (appendixId > 0)
                    {
                        if (newAppendices != "")
                            newAppendices += ", ";
                        newAppendices += appendixId.ToString();
                    }
                }

                if (!string.IsNullOrEmpty(newAppendices))
                {
                    // Only appendices still unattached, with ObjectId 0 and SubFormId -1, are
                    // matched. Ids that were already claimed are skipped.
                    var newAppendixList =
                        new List<BinAppendix>(
                            await connection.QueryAsync<BinAppendix>
                            (
                                $@"
                                    SELECT *
                                    FROM __BinAppendix__
                                    WHERE SysId = 155 AND FormId = 2 AND SubFormId = -1 AND ObjectId = 0 AND ObjectFPId = 0 AND Id IN ({newAppendices})
                                    ORDER BY Id
                                "
                            )
                        );

                    foreach (var appendix in newAppendixList)
                    {
                        newAppendixId++;
                        // Moving changes only ObjectId and Id, so SubFormId stays -1 on the moved
                        // row.
                        await connection.ExecuteAsync(
                        $@"
                            UPDATE __BinAppendix__ 
                            SET 
                                ObjectId = {DraftId},
                                Id  = {newAppendixId}
                            WHERE SysId = 155 AND FormId = 2 AND SubFormId = -1 AND ObjectId = 0 AND ObjectFPId = 0 AND Id = {appendix.Id}
                        ");
                    }
                }
            }

            // Attached forms are written only when the activity is new; a published draft keeps
            // the forms stored when the draft was first created.
            if (model.DraftId == 0)  // در پیش نویس پیوست های فرم تغییری نمی کند
            {
                // پیوست های فرم
                if (model.AttachedForms != null)
                {
                    // Attachments are numbered from 1 per activity. Arguments are numbered from 1
                    // within each attachment and keyed by activity, attachment and argument id.
                    int attachmentId = 0;
                    foreach (var workFlowAttachment in model.AttachedForms)
                    {
                        attachmentId++;

                        query = $@"
                            INSERT INTO __WFAttachment__
                            (
                                ActivityId,
                                Id,
                                Name,
                                AttachmentType,
                                UserId,
                                UserName,
                                SysId,
                                FormId,
                                SubFormId,
                                ObjFPId,
                                StoreId,
                                ImageId,
                                ADate,
                                ATime,
                                ADesc
                            )
                            VALUES
                            (
                                {DraftId},  --ActivityId
                                {attachmentId},  --Id
                                @Name,  --Name
                                {(int)workFlowAttachment.AttachmentType},  --AttachmentType
                                {userId},  --UserId
                                @UserName,  --UserName
                                {workFlowAttachment.SysId},  --SysId
                                {workFlowAttachment.FormId},  --FormId
                                {workFlowAttachment.SubFormId},  --SubFormId
                                {workFlowAttachment.ObjFPId},  --ObjFPId
                                {workFlowAttachment.StoreId},  --StoreId
                                {workFlowAttachment.ImageId},  --ImageId
                                DATEADD(dd, DATEDIFF(dd, 0, GETDATE()), 0),  --ADate
                                CAST(GETDATE() AS TIME),  --ATime
                                @ADesc -- ADesc
                            )
                        ";

                        // Name and ADesc go through toLanlafen like the other texts, and any null
                        // result is stored as "".
                        await connection.ExecuteAsync(query, new
                        {
                            Name = _codepageService.toLanlafen(workFlowAttachment.Name) ?? "",
                            UserName = sender.Name ?? "",
                            ADesc = _codepageService.toLanlafen(workFlowAttachment.ADesc) ?? ""
                        });

                        int argumentId = 0;
                        // Arguments is enumerated without a null check, so every attached form
                        // needs a non-null list, even an empty one.
                        foreach (var argument in workFlowAttachment.Arguments)
                        {
                            argumentId++;

                            query = $@"
                                INSERT INTO __WFArgument__
                                (
                                    ActivityId,
                                    AttachmentId,
                                    Id,
                                    AName,
                                    ADataType,
                                    AValue
                                )
                                VALUES
                                (
                                    {DraftId},  --ActivityId
                                    {attachmentId},  --AttachmentId
                                    {argumentId},  --Id
                                    @AName,  --AName
                                    @ADataType,  --ADataType
                                    @AValue -- AValue
                                )
                            ";

                            // Argument values are stored as the strings given, with null turned
                            // into "".
                            await connection.ExecuteAsync(query, new
                            {
                                AName = argument.AName ?? "",
                                ADataType = argument.ADataType ?? "",
                                AValue = argument.AValue ?? ""
                            });
                        }
                    }

                }
            }

            // حذف رزرو
            await connection.ExecuteAsync($"DELETE FROM __WFReserved__ WHERE Id = {DraftId}");

            // Reached only after every write above, including removal of the __WFReserved__ row
            // for this id, so the returned id always refers to a saved activity.
            return new Tuple<int, string>(DraftId, null);
        }
    }
}
