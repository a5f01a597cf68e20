/*
 * Plain data classes for a workflow with no behaviour of their own. They describe work items
 * assigned to a receiver or group and kept in folders, operations recorded against an activity
 * with nested replies and appendices, the input for creating a new operation, and operation type
 * definitions.
 */
using System;
using System.Collections.Generic;
using BaseServices;


namespace MinoTo
{
    #region WorkItem Model
    public class WFWorkItem
    {
        public int ActivityId { get; set; }
        public int Id { get; set; }
        public int ReceiverId { get; set; }
        public string ReceiverName { get; set; }
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public ActivityRcvType RcvType { get; set; }
        public bool Status { get; set; }
        public int OpStatus { get; set; }
        public bool HasSeenLastOperation { get; set; }
        public int FolderId { get; set; }
        /// <summary>
        /// Folder carries the folder object next to FolderId, and nothing here keeps the two in
        /// step.
        /// </summary>
        public WFFolder Folder { get; set; }
        public int LastVisitedOperationId { get; set; }

    }
    #endregion
    #region Operation Related Models
    public class WFOperation
    {
        public int ActivityId { get; set; }
        public int Id { get; set; }
        public int RefOpId { get; set; }
        public int TypeId { get; set; }
        public WFOperationType OperationType { get; set; }
        public int FromId { get; set; }
        public string FromName { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public bool IsPrivate { get; set; }
        /// <summary>
        /// Date and time are kept in two separate DateTime properties.
        /// </summary>
        public DateTime ODate { get; set; }
        public DateTime OTime { get; set; }
        public string ODesc { get; set; }
        public bool IsNew { get; set; }
        /// <summary>
        /// Replies hold further WFOperation objects, so operations can nest to any depth.
        /// </summary>
        public WFOperation[] Replies { get; set; }
        public BinAppendicesQueryResponseModel[] Appendixes { get; set; }
        public int SeqNumber { get; set; }
    }
    public class WFOperationNewModel
    {
        public int WorkspaceId { get; set; }
        public int ActivityId { get; set; }
        public int TypeId { get; set; }
        public bool IsPrivate { get; set; }
        public string ODesc { get; set; }
        public int RefOpId { get; set; }
        /// <summary>
        /// Appendices holds only integers, unlike the full appendix records in
        /// WFOperation.Appendixes.
        /// </summary>
        public ICollection<int> Appendices { get; set; }
    }
    public class WFOperationType
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool DescIsReq { get; set; }
        public string ODesc { get; set; }
        public int DefOrder { get; set; }
        public bool DefHidden { get; set; }
        public bool UserDefault { get; set; }
    }
    #endregion

}
