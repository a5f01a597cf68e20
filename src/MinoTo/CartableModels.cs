using System;
using System.Collections.Generic;
using BaseServices;

namespace MinoTo
{
    /// <summary>How a receiver gets a work item: 0 the main (direct) receiver, 1 a copy (CC).</summary>
    public enum ActivityRcvType
    {
        Direct = 0,
        Indirect = 1
    }

    /// <summary>What a workflow attachment points at.</summary>
    public enum WFAttachmentType
    {
        Form = 0,
        Document = 1,
        Report = 2,
        List = 3,
        Url = 4,
        atFormReport = List
    }

    /// <summary>Inbox filter (the @pStatus values of GetWFInboxQueryResults); Archived lists all.</summary>
    public enum WFInboxQueryStatusType
    {
        All = 0,
        InProgress = 1,
        Operated = 2,
        Seen = 3,
        NotOperatedByMe = 4,
        OperatedByMe = 5,
        NoPublicOperation = 6,
        HasPublicOperation = 7,
        Archived = 8
    }

    /// <summary>Outbox filter on the activity's OpStatus: 0 new operations, 1 none new, 2 any.</summary>
    public enum WFOutboxQueryStatusType
    {
        NewOperations = 0,
        NoNewOperations = 1,
        All = 2,
        Archived = All
    }

    /// <summary>A user (IsGroup false) or a group of the system database.</summary>
    public class LanlafenUserGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsGroup { get; set; }
    }

    public class WFActivityType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string TDesc { get; set; }
        public bool UserDefault { get; set; }
    }

    public class WFFolder
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string FDesc { get; set; }
        public int UserId { get; set; }
    }

    public class NewWFFolderModel
    {
        public int WorkspaceId { get; set; }
        public string Name { get; set; }
    }

    public class WFSetWorkItemFolder
    {
        public int WorkspaceId { get; set; }
        public int ActivityId { get; set; }
        public int WorkItemId { get; set; }
        public int FolderId { get; set; }
    }

    public class WFArchiveActivityModel
    {
        public int WorkspaceId { get; set; }
        public int ActivityId { get; set; }
        public bool Archive { get; set; }
    }

    public class WFArgument
    {
        public int ActivityId { get; set; }
        public int AttachmentId { get; set; }
        public int Id { get; set; }
        public string AName { get; set; }
        public string ADataType { get; set; }
        public string AValue { get; set; }
    }

    /// <summary>A form, document, report or list attached to an activity (__WFAttachment__).</summary>
    public class WFAttachment
    {
        public int ActivityId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public WFAttachmentType AttachmentType { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public int SysId { get; set; }
        public int FormId { get; set; }
        public int SubFormId { get; set; }
        public int ObjFPId { get; set; }
        public int StoreId { get; set; }
        public int ImageId { get; set; }
        public DateTime ADate { get; set; }
        public DateTime ATime { get; set; }
        public string ADesc { get; set; }
        public WFArgument[] Arguments { get; set; }
    }

    public class WFActivityNewModelReceiver
    {
        /// <summary>A user's or a group's id.</summary>
        public int UserId { get; set; }
        /// <summary>An ActivityRcvType value.</summary>
        public int RcvType { get; set; }
    }

    /// <summary>
    /// What AddToInboxAsync files: a new activity (DraftId 0) or the sending of a saved draft.
    /// Negative Appendices are ids of the referenced activity's appendices (copied), positive
    /// ones newly uploaded appendices (moved).
    /// </summary>
    public class WFAddToInboxParam
    {
        public int DraftId { get; set; }
        public bool Draft { get; set; }
        public int TypeId { get; set; }
        public string Subject { get; set; }
        public string Content { get; set; }
        public bool Secret { get; set; }
        public int RefType { get; set; }
        public int RefId { get; set; }
        public int Priority { get; set; }
        public ICollection<WFActivityNewModelReceiver> Receivers { get; set; }
        public ICollection<int> Appendices { get; set; }
        public ICollection<WFAttachment> AttachedForms { get; set; }
    }

    /// <summary>A new work item as posted to api/cartable.</summary>
    public class WFActivityNewModel : WFAddToInboxParam
    {
        public int WorkspaceId { get; set; }
    }

    /// <summary>Unread counts of the user's cartable.</summary>
    public class WFNotificationStats
    {
        public int UnreadInboxWorks { get; set; }
        public int UnreadInboxOperations { get; set; }
        public int UnreadOutboxOperations { get; set; }
    }

    /// <summary>One row of the inbox.</summary>
    public class WFInboxQueryResponseModel
    {
        public int Id { get; set; }
        public int ANo { get; set; }
        public string Subject { get; set; }
        public string SenderName { get; set; }
        public DateTime ADate { get; set; }
        public DateTime ATime { get; set; }
        public string ActivityType { get; set; }
        public bool IsSecret { get; set; }
        public string RcvType { get; set; }
        public string Priority { get; set; }
        public string Receiver { get; set; }
        public string RefType { get; set; }
        public bool IsNew { get; set; }
        public bool IsNewlyOperatedOn { get; set; }
        public string FolderName { get; set; }
        public string CCReceivers { get; set; }
        public string Receivers { get; set; }
        public string OpType { get; set; }
    }

    /// <summary>One row of the outbox.</summary>
    public class WFOutboxQueryResponseModel
    {
        public int Id { get; set; }
        public int ANo { get; set; }
        public string Subject { get; set; }
        public string Receivers { get; set; }
        public DateTime ADate { get; set; }
        public DateTime ATime { get; set; }
        public string ActivityType { get; set; }
        public bool IsSecret { get; set; }
        public string Priority { get; set; }
        public string RefType { get; set; }
        public bool IsNewlyOperatedOn { get; set; }
        public string CCReceivers { get; set; }
        public string OpType { get; set; }
    }

    /// <summary>A work item as viewed: the activity, its receivers, operations and attachments.</summary>
    public class WFActivity
    {
        public int Id { get; set; }
        public int ANo { get; set; }
        public DateTime ADate { get; set; }
        public DateTime ATime { get; set; }
        public int FromId { get; set; }
        public string FromName { get; set; }
        public int SenderId { get; set; }
        public string SenderName { get; set; }
        public string Receivers { get; set; }
        public string CCReceivers { get; set; }
        public int TypeId { get; set; }
        public string ActivityType { get; set; }
        public string Subject { get; set; }
        public string Content { get; set; }
        public int RefId { get; set; }
        public int RefType { get; set; }
        public int Priority { get; set; }
        public bool Secret { get; set; }
        public bool Published { get; set; }
        public bool Archived { get; set; }
        public int OpStatus { get; set; }
        public int SeqNumber { get; set; }
        /// <summary>The viewer's own work item, null for a sender who is no receiver.</summary>
        public WFWorkItem WorkItem { get; set; }
        public WFWorkItem[] WorkItems { get; set; }
        /// <summary>Operations that answer no other operation; answers are in Replies.</summary>
        public WFOperation[] Operations { get; set; }
        public WFAttachment[] Attachments { get; set; }
        public BinAppendicesQueryResponseModel[] Appendixes { get; set; }
    }

    /// <summary>A list attachment (report rows kept in __WFKeyValue__) as stored.</summary>
    public class WFKeyValueStoreData
    {
        public WFAttachment Attachment { get; set; }
        public string Title { get; set; }
        public int WriteOnlyFldCount { get; set; }
        public WFKeyValueField[] Fields { get; set; }
        /// <summary>One array a record, its cells in the order of Fields.</summary>
        public string[][] Records { get; set; }
    }

    public class WFKeyValueField
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Format { get; set; }
        public int DecimalPoint { get; set; }
    }
}
