/*
 * Describes report definitions as plain records and the enums their numeric columns hold, next to
 * an empty SiteDataModel namespace with no types. A URCommand carries its URArgument values and
 * may point at an action query, an editor or an import table, each by an id alongside the object.
 * Action-query, stat-control and validator parameters choose their values through a
 * URValueSourceType with a constant or a source index. URLookup lists feed editor controls and the
 * four selectors of a URBook, which groups reports.
 */
namespace SiteDataModel { }

namespace MinoTo
{
    // The report-definition records of the company database (the __UR*__ tables), read with
    // Dapper by column name, and the enums their numeric columns hold.

    public enum URCommandType : int
    {
        /// <summary>
        /// Values are stored numbers from 0 to 9. cmdRunWebServiceAndProccessWSResult is 3, which
        /// numerically equals 1 | 2, but the enum has no Flags attribute, so 3 is a command of its
        /// own and not a pair of bits to test.
        /// </summary>
        cmdRunStoreProc = 0,
        cmdRunWebService = 1,
        cmdProccessWSResult = 2,
        cmdRunWebServiceAndProccessWSResult = 3,
        cmdShowEditor = 4,
        cmdIfElse = 5,
        cmdSetParamValue = 6,
        cmdDelete = 7,
        cmdImport = 8,
        cmdShowSysForm = 9
    }

    /// <summary>When an action query runs: before the report's first query, before every view, or on a command.</summary>
    public enum URRunPoint : int
    {
        /// <summary>
        /// Aliases share numbers: OnLoad is BeforeReportQuery (0) and AfterRetreive is OnCommand
        /// (2), so they compare equal, and ToString on such a value may return either name. Compare
        /// values rather than names; the same holds for the aliases in the enums below.
        /// </summary>
        BeforeReportQuery = 0, OnLoad = BeforeReportQuery,
        BeforeOnReportView = 1,
        OnCommand = 2, AfterRetreive = OnCommand
    }

    /// <summary>Where a parameter of a function or procedure call takes its value.</summary>
    public enum URValueSourceType : int
    {
        Const = 0,
        /// <summary>
        /// ReportParam and ReportParameter are Param (1), and ActionValues is CurrentGridRow (3),
        /// so parsing any of these names gives the same number.
        /// </summary>
        Param = 1, ReportParam = Param, ReportParameter = Param,
        OtherStatControl = 2,
        CurrentGridRow = 3, ActionValues = CurrentGridRow
    }

    public enum ParamValidatorCallPoint : int
    {
        /// <summary>
        /// The only value, with BeforeGettingData as its alias, so every call point reads as 0.
        /// </summary>
        OnReportVeiw = 0, BeforeGettingData = OnReportVeiw
    }

    public enum URFirstColStatus : int
    {
        None = 0, Star = 1, RowIndex = 2
    }

    public enum QColumnDataType : int
    {
        /// <summary>
        /// Only 0 and 225 have names; converting any other stored number to this type gives an
        /// unnamed value rather than an error, so code switching on it needs a default branch.
        /// </summary>
        Normal = 0, ThousandDelimiter = 225
    }

    public enum ChartDateGroupingMethod : int
    {
        Daily = 0, Day = Daily,
        Weekly = 1, Week = Weekly,
        Monthly = 2, Month = Monthly,
        Quarterly = 3, Seasonly = Quarterly, Season = Quarterly
    }

    /// <summary>
    /// A report parameter's search type; values 2 to 11 and 23, 24 name rows of __URSearchType__.
    /// </summary>
    public enum URParamType : int
    {
        /// <summary>
        /// Values 2 to 11 have no member, so a stored 5, for example, arrives as an unnamed value
        /// of this type, and Enum.IsDefined returns false for it.
        /// </summary>
        NonSearchable = 0,
        TimeSpan = 1,
        TextEdit = 12, NumericUpDown = 13, CheckBox = 14, YearPeriodList = 15, PeriodList = 16,
        FiscalYearLossAndProfitAccount = 17, FundsBalanceAccount = 18, FundsTemporaryAccount = 19,
        FundsRewardAccount = 20, FundsAccounts = 21, ChooseDLRows = 22,
        Lookup = 23, LookupTri = 24,
        DateRange = 25, DateRangeFuture = 26, TimeRange = 27, TimeRangeFuture = 28, Constant = 29,
        Computational = 30, Range = 31, IntegerRange = 32, DateTimeRange = 33
    }

    /// <summary>The kind of a system form that a command opens.</summary>
    public enum LanlafenType : int
    {
        /// <summary>
        /// Normal (0) is the only named kind, and it is also what an unset field of this type
        /// holds.
        /// </summary>
        Normal = 0
    }

    public class URArgument
    {
        public int ReportId { get; set; }
        public int CommandId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string SysDataType { get; set; }
        /// <summary>The value a prepared command carries (see PrepareCommandToShowSysForm).</summary>
        public string Value { get; set; }
    }

    public class URCommand
    {
        public int ReportId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public URCommandType CommandType { get; set; }
        public string MsgText { get; set; }
        public string PDesc { get; set; }
        public int Conditional { get; set; }
        public int RightPos { get; set; }
        public URArgument[] Args { get; set; }
        /// <summary>
        /// Each linked object has an id property and an object property: ActionQueryId with
        /// ActionQuery, EditorId with Editor, ImportLayoutId with ImportTbl. They are separate
        /// auto-properties, so setting one leaves the other unchanged, and a command can hold an id
        /// with a null object.
        /// </summary>
        public int ActionQueryId { get; set; }
        public URActionQuery ActionQuery { get; set; }
        public int EditorId { get; set; }
        public URObjEditor Editor { get; set; }
        public int ImportLayoutId { get; set; }
        public UserObj ImportTbl { get; set; }
        public string ImportTblName { get; set; }
        public int PostRunCommandId { get; set; }
        public string IfElseFunc { get; set; }
        public string ParaValFunc { get; set; }
        public string DelProcName { get; set; }
        public int TableId { get; set; }
    }

    public class URReportParam
    {
        public int ReportId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string SysName { get; set; }
        public string SysDataType { get; set; }
        public URParamType SearchType { get; set; }
        public int LookupId { get; set; }
        public string DefValue { get; set; }
        public string CurrentValue { get; set; }
        public string CurrentValueText { get; set; }
        public bool CanGeneralize { get; set; }
        public string GenericValue { get; set; }
        public bool Hidden { get; set; }
    }

    public class URActionQuery
    {
        public int ReportId { get; set; }
        public int Id { get; set; }
        public URRunPoint RunPoint { get; set; }
        public string ProcName { get; set; }
        public URActionQueryParam[] ActionQueryParams { get; set; }
    }

    public class URActionQueryParam
    {
        public int Id { get; set; }
        public URParamType SearchType { get; set; }
        public string ConstValue { get; set; }
        /// <summary>
        /// ValueSource, ConstValue and SourceIndex recur together in the stat-control and validator
        /// parameter classes, so code that reads one kind of parameter can follow the same pattern
        /// for the others.
        /// </summary>
        public URValueSourceType ValueSource { get; set; }
        public int SourceIndex { get; set; }
        public string SysDataType { get; set; }
    }

    public class URColumnStatControl
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public URColumnStatControlParam[] Parameters { get; set; }
        public string AggFunc { get; set; }
        public int ColIndex { get; set; }
        public string FuncName { get; set; }
        public int ColumnFormat { get; set; }
        public int Decimal1 { get; set; }
    }

    public class URColumnStatControlParam
    {
        public int Id { get; set; }
        public URValueSourceType ValueSource { get; set; }
        public string ConstValue { get; set; }
        public int SourceIndex { get; set; }
        public string SysDataType { get; set; }
    }

    public class URPrintReport
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public URPrintReportParam[] Params { get; set; }
    }

    public class URPrintReportParam
    {
        public int PrintReportId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>A user table (its name and fields); for import, OwnerId and UserId carry the sheet's owner and top row.</summary>
    public class UserObj
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public UserTblFld[] Fields { get; set; }
        public int OwnerId { get; set; }
        public int UserId { get; set; }
    }

    public class UserTblFld
    {
        public int ObjId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public DbFarType FldType { get; set; }
        public int Length { get; set; }
        public string DefVal { get; set; }
        public int PKey { get; set; }
    }

    public class URObjEditor
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Caption { get; set; }
        public int ObjId { get; set; }
        public UserTblFld[] Fields { get; set; }
        public URObjEditorCtl[] Controls { get; set; }
    }

    public class URObjEditorCtl
    {
        public int Id { get; set; }
        public string Caption { get; set; }
        public int LookupId { get; set; }
        public URLookup Lookup { get; set; }
        public int FldId { get; set; }
        public DbFarType LanlafenFieldType { get; set; }
    }

    public class URCmdValidator
    {
        public int Id { get; set; }
        public string FuncName { get; set; }
        public bool VBreaker { get; set; }
    }

    /// <summary>
    /// Adds nothing to URCmdValidator, so a parameter validator has the same Id, FuncName and
    /// VBreaker and can be passed wherever a URCmdValidator is expected.
    /// </summary>
    public class URParamValidator : URCmdValidator { }

    public class URCmdValidatorParam
    {
        public string ConstValue { get; set; }
        public URValueSourceType ValueSource { get; set; }
        public int SourceIndex { get; set; }
        public string SysDataType { get; set; }
    }

    /// <summary>
    /// Unlike URCmdValidatorParam it has no SysDataType, so a value taken through it comes with no
    /// type name.
    /// </summary>
    public class URParamValidatorParam
    {
        public string ConstValue { get; set; }
        public URValueSourceType ValueSource { get; set; }
        public int SourceIndex { get; set; }
    }

    /// <summary>
    /// Every field here is a table name, a column name or a condition kept as text; IDNeedsQuote is
    /// the one flag, and it marks whether id values need quoting.
    /// </summary>
    public class URSearchType
    {
        public int Id { get; set; }
        public string SrcTable { get; set; }
        public string IDFieldName { get; set; }
        public string DisplayFieldName { get; set; }
        public string FPFieldName { get; set; }
        public string ExtraCondition { get; set; }
        public bool IDNeedsQuote { get; set; }
    }

    /// <summary>A fixed list of values to choose from (__URLookup__ and its __URLookupItem__ rows).</summary>
    public class URLookup
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public URLookupItem[] Items { get; set; }
    }

    public class URLookupItem
    {
        public int Id { get; set; }
        public string ItemValue { get; set; }
        public string ItemText { get; set; }
    }

    /// <summary>A book: a group of reports shown together, with up to four selectors.</summary>
    public class URBook
    {
        public int Id { get; set; }
        public int SysId { get; set; }
        public int FormId { get; set; }
        public int TagId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Selectors are four fixed sets of Name, LookupId and Lookup rather than an array, so a
        /// book has at most four and adding another means new properties. A selector's LookupId and
        /// Lookup are set independently of each other.
        /// </summary>
        public string Selector1Name { get; set; }
        public string Selector2Name { get; set; }
        public string Selector3Name { get; set; }
        public string Selector4Name { get; set; }
        public int Selector1LookupId { get; set; }
        public int Selector2LookupId { get; set; }
        public int Selector3LookupId { get; set; }
        public int Selector4LookupId { get; set; }
        public URLookup Selector1Lookup { get; set; }
        public URLookup Selector2Lookup { get; set; }
        public URLookup Selector3Lookup { get; set; }
        public URLookup Selector4Lookup { get; set; }
        public URReport[] Reports { get; set; }
    }
}
