/*
 * Subsystem ids used by access checks such as ISysDataAccessLayer.SEC_GetRight and CheckSubSystem.
 * NONE is -1 and declaration order is not numeric. In the later group, GnrlSystem and Tadbir share
 * WINDOWS_SYSTEM's 0, Accounting and ACC share FISCAL_SYS's 1, and the remaining names repeat
 * POM_SYS, WORKFLOW_SYS, BROKER_SYS, DASHBOARD_SYS and PAYIMPREST_SYS, so each alias compares
 * equal to its base value.
 */
namespace BaseServices.Enums
{
	public enum SubSystems : int
	{
		NONE = -1,
		FISCAL_SYS = 1,
		CHECK_SYS = 2,
		CASH_SYS = 3,
		INVENTORY_SYS = 4,
		SALESPURCHASE_SYS = 5,
		COST_SYS = 6,
		BOOTAN_SYS = 7,
		ASSET_SYS = 8,
		WHEATPURCHASE_SYS = 9,
		BUDGET_SYS = 10,
		SAHAM_SYS = 11,
		TADAROK_SYS = 12,
		SERVICE_SYS = 13,
		COSTACCOUNTING_SYS = 14,
		BROKER_SYS = 15,
		PAYROLL_SYS = 100,
		PERSONNEL_SYS = 101,
		KARGOZINI_SYS = 102,
		KHADAMATDARMANI_SYS = 103,
		FOM_SYS = 150,
		FNV_SYS = 151,
		POM_SYS = 152,
		BOM_SYS = 153,
		BI_SYS = 154,
		WORKFLOW_SYS = 155,
		SALESOFFER_SYS = 156,
		TIMESHEET_SYS = 104,
		DASHBOARD_SYS = 1000,
		PAYIMPREST_SYS = 157,
		// The names that the data layer and the controllers use.
		WINDOWS_SYSTEM = 0,
		GnrlSystem = WINDOWS_SYSTEM,
		Tadbir = WINDOWS_SYSTEM,
		Accounting = FISCAL_SYS,
		ACC = FISCAL_SYS,
		POM = POM_SYS,
		Cartable = WORKFLOW_SYS,
		Workflow = WORKFLOW_SYS,
		SalesAndDistribution = BROKER_SYS,
		strWebShell = DASHBOARD_SYS,
		PayImprest = PAYIMPREST_SYS
	}
}
