/*
 * Shapes the records of an import tool. A TWIProject states where rows come from and which staging
 * table they fill, through its TWIField columns, TWISQLScript scripts and TWIParameter values, all
 * linked by ProjectId. A TWISession records one run's stage, progress and status, and the
 * script-log, import-log and verification records point back to both through ProjectId and
 * SessionId.
 */
using System;

namespace BaseServices.LanlafenImport.Models
{
    /// <summary>
    /// None of these enums sets values, so each member is stored as its position from 0 (ExcelFile
    /// 0, TextFile 1); inserting or reordering members changes what numbers already stored mean.
    /// </summary>
    public enum TWISourceType { ExcelFile, TextFile }
    public enum TWIScriptType { PreTransfer, Validation, Final }
    public enum TWIParameterType { Text, Number, Date }
    public enum TWISessionStage { None, PreTransfer, ImportFromFile, Validation, WaitingForReviewValidation, Final }
    public enum TWISessionStatus { Running, Canceling, Canceled, Failed, Succeeded, PausedOnValidaion }

    /// <summary>An import project (__TWIProject__): where its rows come from and the staging table they go to.</summary>
    public class TWIProject
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int ProjectOrder { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// SourceType picks a workbook or a text file; going by their comments, CodePage and
        /// FixedPattern apply to the text-file case.
        /// </summary>
        public TWISourceType SourceType { get; set; }
        /// <summary>The text file's encoding: "UTF-8", "Unicode" or "ANSI" (code page 1256).</summary>
        public string CodePage { get; set; }
        public TWITextSourceType TextType { get; set; }
        public string Separator { get; set; }
        /// <summary>Comma-separated column widths of a constant-width text file.</summary>
        public string FixedPattern { get; set; }
        public bool Payroll { get; set; }
        public bool EnableLogs { get; set; }
        public bool ShowPreview { get; set; }
        /// <summary>
        /// SheetOrder, IgnoreTopRows and DataRowsCount, like Payroll and EnableLogs, are repeated
        /// on TWISession, so a session holds its own values for these settings next to the
        /// project's.
        /// </summary>
        public int SheetOrder { get; set; }
        public int IgnoreTopRows { get; set; }
        public int DataRowsCount { get; set; }
        public string TempTableName { get; set; }
        public TWIField[] Fields { get; set; }
        public TWISQLScript[] Scripts { get; set; }
        public TWIParameter[] Parameters { get; set; }
    }

    /// <summary>One staging-table column and where its value comes from (__TWIField__).</summary>
    public class TWIField
    {
        public int ProjectId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string DataType { get; set; }
        public int DataSize { get; set; }
        public bool ConvertPersianNumbers { get; set; }
        public TWISourceValueType SourceValue { get; set; }
        public string DefValue { get; set; }
        /// <summary>Column letters (A, B, ... AA) of the input file.</summary>
        public string ExcelColumn { get; set; }
        public int IncStart { get; set; }
        public bool IsMiladi { get; set; }
        public string DateFormat { get; set; }
        public bool ConvertCodePage { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// A script in one of three groups set by ScriptType; according to the Ignorable comment, only
    /// validation scripts can pause an import for review instead of failing it.
    /// </summary>
    public class TWISQLScript
    {
        public int ProjectId { get; set; }
        public int Id { get; set; }
        public TWIScriptType ScriptType { get; set; }
        public TWISpecialType SpecialType { get; set; }
        public int ScriptOrder { get; set; }
        public string SQL { get; set; }
        public string Description { get; set; }
        /// <summary>A validation script whose rows pause the import for review instead of failing it.</summary>
        public bool Ignorable { get; set; }
    }

    public class TWIParameter
    {
        public int ProjectId { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string FriendlyName { get; set; }
        public TWIParameterType ParameterType { get; set; }
        public bool UserChangable { get; set; }
        /// <summary>
        /// Value is a string for every ParameterType, so Number and Date parameters are kept as
        /// text too.
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>One run of a project over one file (__TWISession__).</summary>
    public class TWISession
    {
        public int Id { get; set; }
        public int ProjectId { get; set; }
        public string FileName { get; set; }
        public int UserId { get; set; }
        public int WorkspaceId { get; set; }
        public string WorkspaceName { get; set; }
        public string WorkspaceDbName { get; set; }
        public bool Payroll { get; set; }
        public bool EnableLogs { get; set; }
        public int SheetOrder { get; set; }
        public int IgnoreTopRows { get; set; }
        public int DataRowsCount { get; set; }
        public int FPId { get; set; }
        public string FPName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime LastUpdate { get; set; }
        /// <summary>
        /// Milliseconds is an int, so it holds at most 2,147,483,647 ms, about 24.8 days; the
        /// script and import logs keep their durations the same way.
        /// </summary>
        public int Milliseconds { get; set; }
        public TWISessionStage Stage { get; set; }
        public string CurrentStep { get; set; }
        public double Progress { get; set; }
        public TWISessionStatus Status { get; set; }
        public string ExceptionString { get; set; }
    }

    /// <summary>
    /// One entry per logged script, tied to its project, session and script by ProjectId, SessionId
    /// and ScriptId.
    /// </summary>
    public class TWIScriptLog
    {
        public int ProjectId { get; set; }
        public int SessionId { get; set; }
        public int Id { get; set; }
        public int ScriptId { get; set; }
        public string ScriptDesc { get; set; }
        public string UnprocessedSQL { get; set; }
        public string ParamValues { get; set; }
        public string SQL { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int Milliseconds { get; set; }
        public int Result { get; set; }
        public string Exception { get; set; }
    }

    /// <summary>
    /// Unlike TWIScriptLog it has no ScriptId, so an entry ties only to a project and a session.
    /// </summary>
    public class TWIImportLog
    {
        public int ProjectId { get; set; }
        public int SessionId { get; set; }
        public int Id { get; set; }
        public string RowValues { get; set; }
        public string OtherValues { get; set; }
        public string InsertScript { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int Milliseconds { get; set; }
        public int Result { get; set; }
        public string Exception { get; set; }
    }

    /// <summary>
    /// Because Result holds one validation row, several records can share a ScriptId, one for each
    /// row that script returned.
    /// </summary>
    public class TWIVerificationResult
    {
        public int ProjectId { get; set; }
        public int SessionId { get; set; }
        public int Id { get; set; }
        public int ScriptId { get; set; }
        public string ScriptDesc { get; set; }
        /// <summary>The validation script's row as a JSON object.</summary>
        public string Result { get; set; }
        public bool Ignored { get; set; }
    }
}
