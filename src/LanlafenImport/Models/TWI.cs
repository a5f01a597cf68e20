/*
 * Declares import setting enums whose members are numbered implicitly from zero.
 */
namespace BaseServices.LanlafenImport.Models
{
    public enum TWIWorkspaceType { Account, Payroll }
    public enum WinVersionColumnSourceType { DefaultValue, Incremental, Excel, IncDefaultValue }
    public enum WinVerEDateType { Shamsi, Miladi }
    public enum TWITextSourceType { Separated, ConstantWidth }
    public enum TWISpecialType { None, CreateTable }
    /// <summary>
    /// Default has the value zero, so an unset field of this type reads as Default.
    /// </summary>
    public enum TWISourceValueType { Default, Incremental, ExcelColumn, ExcelRowNumber, CurrentSessionId }

}
