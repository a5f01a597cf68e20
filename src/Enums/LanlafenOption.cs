/*
 * Option ids for option lookups; ISysDataAccessLayer.GetOption has an overload taking this enum
 * and one taking a plain int. The values below 1001 are not in numeric order, since 296, 512 and
 * 496 come after 994, so declaration order does not mark a range. The web service options run
 * consecutively from 1001 to 1010.
 */
namespace BaseServices.Enums
{
	public enum LanlafenOption : int
	{
		OPT_SHOWNEWINVOPCTRLS = 77,
		OPT_CUSTOMER_AUTO = 83,
		OPT_CUSTOMER_AUTO_FACC = 87,
		OPT_MODIFY_PRICE = 94,
		OPT_MODIFY_DISCOUNT = 95,
		OPT_AUX_UNIT_DESC = 109,
		OPT_CHECK_REPEATED_MERCH = 122,
		OPT_SP_UNIT_PRICE_DECIMAL_NUM = 254,
		OPT_PRESALES_CHECK_AMOUNT = 265,
		OPT_MODIFY_PRICE_DISCOUNT = 341,
		OPT_ACCESS_TO_DISCOUNT_IN_SP = 426,
		OPT_SERIAL_1_2_MERCH_CLUSTERING = 498,
		OPT_SP_AMOUNT_DECIMAL_COUNT = 503,
		OPT_TAGGING_BY_CABINET = 653,
		OPT_DIVIDED_INITIAL_MERCH_INVENTORY = 654,
		OPT_TAG_SHOW_AMOUNT12 = 657,
		OPT_INV_INVENTORYZEROAMOUNT = 721,
		OPT_TAGGING_BY_SERIAL1 = 890,
		OPT_APP_APPROVE_REQ_PERIODIC_TIME = 947,
		OPT_APP_APPROVE_REQ_ALERT_TIMEOUT = 948,
		OPT_MANDATORY_SAVE_LOCATION_ON_APPROVE = 975,
		OPT_ACTIVE_ANDROID_CUST_AUTOMATIC = 994,
		OPT_AUX_IN_CARDEX = 296,
		OPT_CARDEX_INCLUDE_START_DATE = 512,
		OPT_CARDEX_AMOUNT_DECIMAL_COUNT = 496,
		// The options of the web services.
		OPT_BIN_MAX_SIZE = 1001,
		/// <summary>
		/// BinMaxSize is an alias of OPT_BIN_MAX_SIZE and also holds 1001.
		/// </summary>
		BinMaxSize = OPT_BIN_MAX_SIZE,
		ImportTableColumnNames = 1002,
		ImportTableOwnerId = 1003,
		ImportTableTopRowId = 1004,
		ReportCommandExcelStartRecord = 1005,
		ReportCommandExcelEndRecord = 1006,
		ReportCommandExcelColumnMappings = 1007,
		IsEnableCheckAmountOfInfosAgainstOrdersAmount = 1008,
		UsePOMProductionOrderBOMLevelInPOMPWeek = 1009,
		POMProductInfoDisableInputMaterial2 = 1010
	}
}
