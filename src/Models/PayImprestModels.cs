namespace BaseServices
{
    /// <summary>
    /// Which imprests to list: -1 all; 0 active (open, not submitted); 1 submitted for review and
    /// not yet approved; 2 finalized (approved, or its fiscal period closed).
    /// </summary>
    public enum PayImprestStatus
    {
        NotSet = -1,
        Active = 0,
        Closed = 1,
        Finalized = 2
    }

    /// <summary>The SysId under which attachments of the systems' documents are kept.</summary>
    public enum AppendixCode
    {
        ImprestColl = 3
    }

    /// <summary>The user's imprest account: account, detail account, cost centre and project.</summary>
    public class AccVectorModel
    {
        public string AccId { get; set; }
        public int FAccId { get; set; }
        public int CCId { get; set; }
        public int PrjId { get; set; }
    }

    /// <summary>A row of __PayImprest__.</summary>
    public class PayImprest
    {
        public string AccId { get; set; }
        public int FAccId { get; set; }
        public int CCId { get; set; }
        public int PrjId { get; set; }
        public double Amount { get; set; }
        public DateTime PDate { get; set; }
        public int IType { get; set; }
        public bool UseRemAmount { get; set; }
        public int PayType { get; set; }
        public int RechargeDateLimit { get; set; }
        public double RechargeRatioLimit { get; set; }
        public int VerifierId { get; set; }
        public int CancelUserId { get; set; }
        public int ClosedUserId { get; set; }
        public int ApproverId { get; set; }
    }

    /// <summary>A row of __PayImprestType__; type 0 is the default for new requests.</summary>
    public class PayImprestType
    {
        public int Id { get; set; }
        public double AmountLimit { get; set; }
        public double ArticleAmountLimit { get; set; }
        public bool UseRemAmount { get; set; }
        public int RechargeDateLimit { get; set; }
        public double RechargeRatioLimit { get; set; }
        public int CloseDateLimit { get; set; }
        public int PayType { get; set; }
    }

    /// <summary>A link of an imprest to a payment (__PayImprestRelPay__); only its presence is read.</summary>
    public class PayImprestRelPay
    {
    }

    /// <summary>A spending line of an imprest (__PayImprestArticle__).</summary>
    public class PayImprestArticle
    {
        public int ImprestId { get; set; }
        public int Id { get; set; }
        public double Amount { get; set; }
        public DateTime ADate { get; set; }
        public string ADesc { get; set; }
        public int AType { get; set; }
        public int SPNo { get; set; }
        public string RODesc { get; set; }
        public double FTax { get; set; }
        public double UTax { get; set; }
        public string AccId { get; set; }
        public int FAccId { get; set; }
        public int CCId { get; set; }
        public int PrjId { get; set; }
        public int Status { get; set; }
        public string SDesc { get; set; }
        public int FPId { get; set; }
        public int SPId { get; set; }
        public int SPTasvieId { get; set; }
    }

    /// <summary>A spending line as the client sees it: its row number and attachments.</summary>
    public class PayImprestArticleModel : PayImprestArticle
    {
        public int RowNumber { get; set; }
        public BinAppendicesQueryResponseModel[] Appendices { get; set; }
    }

    /// <summary>An imprest with its amounts, state and (optionally) its spending lines.</summary>
    public class PayImprestsQueryResponseModel
    {
        public int Id { get; set; }
        public int ImprestNo { get; set; }
        public DateTime PDate { get; set; }
        public double Amount { get; set; }
        public bool UseRemAmount { get; set; }
        public int RechargeDateLimit { get; set; }
        public double RechargeRatioLimit { get; set; }
        public bool PrePaid { get; set; }
        public DateTime? DueDate { get; set; }
        public bool DueDateIsValid { get; set; }
        public int CloseDateLimitInDays { get; set; }
        public double Remaining { get; set; }
        public double ConsumedAmount { get; set; }
        public double PreRemaining { get; set; }
        public double TotalRemaining { get; set; }
        public string Description { get; set; }
        public bool Canceled { get; set; }
        public bool DueDatePassed { get; set; }
        public double ArticleAmountLimit { get; set; }
        public int FPId { get; set; }
        public bool FPClosed { get; set; }
        public bool InVerificationOrPaymentProgress { get; set; }
        public bool Finalized { get; set; }
        public bool Verified { get; set; }
        public bool Consumable { get; set; }
        public PayImprestArticleModel[] Articles { get; set; }
    }

    /// <summary>A new imprest request.</summary>
    public class PayImprestEditorModel
    {
        public double Amount { get; set; }
        public string Comments { get; set; }
    }

    /// <summary>A new or edited spending line.</summary>
    public class PayImprestArticleEditorModel
    {
        public double Amount { get; set; }
        public string Description { get; set; }
    }

    /// <summary>The user's imprest balance, with the imprests and the line just added.</summary>
    public class PayImprestApiResult
    {
        public double PreRemaining { get; set; }
        public bool UseRemAmount { get; set; }
        public double LastPayImprestAmount { get; set; }
        public PayImprestsQueryResponseModel[] PayImprests { get; set; }
        public PayImprestArticleModel PayImprestArticle { get; set; }
    }
}
