/*
 * Defines the shared numeric codes used across the services: application and role ids, tour, visit
 * and target statuses, form and document kinds, request service codes and error codes. Most
 * members take implicit values, each one more than the member before it, counting on from the last
 * explicit value. Inserting or reordering a member therefore changes the number of every implicit
 * member after it. That matters wherever these values are cast to int, as the service contracts do
 * for default arguments.
 */
namespace BaseServices.Enums
{
    /// <summary>
    /// Counts 0 to 7 in declaration order, so APP_BROKER is 7 and APP_NONE, 0, is also the enum's
    /// default value.
    /// </summary>
    public enum AppId
    {
        APP_NONE = 0,
        APP_CUSTOMER,
        APP_MERCHANDISE,
        APP_SP,
        APP_SYNC,
        APP_SETTING,
        APP_LEADER,
        APP_BROKER,
    }

    /// <summary>
    /// NONE is -1 so that 0 can stay a real state, ASSIGNED; a default-initialized field of this
    /// type therefore reads ASSIGNED, not NONE.
    /// </summary>
    public enum BrokerTargetStatus
    {
        NONE = -1,
        ASSIGNED = 0,
        IN_PROCESS = 1,
        TIME_UP = 2
    }

    /// <summary>
    /// Starts with the same values as the target status but continues past it, so the same number
    /// can mean different states in the two enums: TIME_UP is 3 here and 2 there. IBrokerContract
    /// casts NONE, -1, as its default status argument.
    /// </summary>
    public enum BrokerTourStatus
    {
        NONE = -1,
        ASSIGNED = 0,
        IN_PROCESS = 1,
        LEADER_CANCELED = 2,
        TIME_UP = 3,
        DONE = 4,
    }

    /// <summary>
    /// NONE is 0, SALESORDER 1 and SPFACTOR 2.
    /// </summary>
    public enum DocType
    {
        NONE = 0,
        SALESORDER,
        SPFACTOR,
    }

    public enum FormId
    {
        /// <summary>
        /// No form: AccessControl skips the form's right check.
        /// </summary>
        NONE = -1,
        /// <summary>
        /// The members up to SP_S_RETURN count on from 2, giving 3, 4, 5 and 6.
        /// </summary>
        SP_CUSTOMER = 2,
        SP_PURCHASE,
        SP_SALES,
        SP_P_RETURN,
        SP_S_RETURN,

        /// <summary>
        /// Derived from SP_CUSTOMER, so it is 11 and moves if SP_CUSTOMER's value changes.
        /// </summary>
        SP_PRESALES = SP_CUSTOMER + 9,

        SPF_SALESORDER = 90,

        /// <summary>
        /// Derived as 90 + 99, giving 189.
        /// </summary>
        SPF_LEADER = SPF_SALESORDER + 99,
    }

    public enum InitSqlId
    {
        /// <summary>
        /// Real ids start at 1 and run to 6 for ISI_CreateCustomer; -1 marks none, and 0 is no
        /// member.
        /// </summary>
        ISI_NONE = -1,
        ISI_InsertSalaesOrder = 1,
        ISI_InsertSPFactor,
        ISI_CreateCustomerWeb,
        ISI_AndroidCheckRepQuery,
        ISI_GetSpecialAccCode,
        ISI_CreateCustomer,
    }

    public enum NotificationMessageType
    {
        /// <summary>
        /// Values are grouped by hundreds: tour start and end below 100, tour and tour-customer
        /// changes from 100, and customer approval at 200.
        /// </summary>
        NONE = 0,
        START_TOUR = 1,
        END_TOUR = 2,
        ADD_OR_ACTIVATE_TOUR_CUSTOMER = 100,
        INACTIVATE_TOUR_CUSTOMER = 101,
        ASSIGN_TOUR = 102,
        CANCEL_TOUR = 103,
        APPROVE_CUSTOMER = 200,
    }

    public enum PostedCustomerStatus
    {
        /// <summary>
        /// Counts 0 to 2; ICustomerContract.UpdateRowsThatNeedSync defaults its status to ACTIVED
        /// cast to int, which is 1.
        /// </summary>
        NO_ACTIVED_NO_DELETED = 0,
        ACTIVED,
        DELETED,
    }

    public enum RoleType
    {
        /// <summary>
        /// NONE is 0, then VISITOR 1, LEADER 2 and BROKER 3.
        /// </summary>
        NONE = 0,
        VISITOR,
        LEADER,
        BROKER,
    }

    /// <summary>
    /// Each block starts at an explicit base and counts up by one. For example, CUSTOMER 1000 runs
    /// through CHECK_ACCVECTOR_OF_CUSTOMERS 1023, and ACCOUNT 4100 runs through
    /// AVAILABLE_SPECIAL_ACCOUNT 4109. C# accepts duplicate enum values without error, so a block
    /// that grew past the next base would silently share numbers with it. The tightest gap is 100,
    /// for example between ACCOUNT and ACCOUNTING.
    /// </summary>
    public enum ServiceCode
    {
        CUSTOMER = 1000,
        CUSTOMER_FILTER_PAGINATION,
        CUSTOMER_PAGINATION,
        CUSTOMER_AND_USER_PAGINATION,
        BROKER_PAGINATION,
        CREATE_CUSTOMER,
        POSTED_CUSTOMER_INFO_COUNT,
        POSTED_CUSTOMER_INFO_PAGINATION,
        SYNC_POSTED_CUSTOMER_INFO,
        UPDATE_ROWS_NEED_SYNC,
        AGAIN_APPROVE_REQUEST,
        DELETE_POSTED_CUSTOMER_INFO,
        CUSTOMER_CREDIT,
        ACC_VECTOR_BALANCE,
        CUSTOMER_BILL,
        CHECK_GEOLOCATION,
        CREATE_CUSTOMER_FROM_WEBSHELL,
        CHEQUE_STATUS,
        IS_EXIST_DEPENDENT_ACCOUNT,
        COUNT_OF_COST_FACC,
        GET_COST_FACC_LIST,
        IS_EXIST_CUSTOMER_GROUP,
        GET_CUSTOMER_GROUP_LIST,
        CHECK_ACCVECTOR_OF_CUSTOMERS,

        MERCHANDISE = 2000,
        MERCHANDISE_PAGINATION,
        MERCH_STOCK_PAGINATION,
        SALES_DISCOUNT_PAGINATION,
        SALES_PRICE_PAGINATION,
        STOCK_ROOM_PAGINATION,
        CABINET_PAGINATION,
        UNIT_PAGINATION,
        MERCH_TAX_PAGINATION,
        IMAGE_PAGINATION,
        AUX_UNIT_PAGINATION,
        FORBIDDEN_MERCH_PAGINATION,
        BIN_APPENDIX_PAGINATION,
        MERCHANDISE_INVENTORY,
        MERCH_PERCENT_PAGINATION,
        STOCK_ACCESS_PAGINATION,
        MERCH_COMPLIMENTARY,

        SALES_PURCHASE = 3000,
        INSERT_SALES_ORDER,
        GET_LAST_SO_NO,
        GET_SALES_ORDER_BY_ID,
        POSTED_SALES_ORDER_PAGINATION,
        INSERT_SP_FACTOR,
        GET_LAST_FACTOR_NO,
        GET_SP_FACTOR_BY_ID,
        POSTED_SP_FACTOR_PAGINATION,
        COMPARE_ARTICLE,
        BOOK_SALES_ORDER,
        SALES_FACTOR_INFO,

        ACCOUNT = 4100,
        ACCOUNT_PAGINATION,
        DETAIL_ACC_PAGINATION,
        COST_CENTER_PAGINATION,
        PROJECT_PAGINATION,
        ACC_vs_DETAIL_PAGINATION,
        ACC_vs_CC_PAGINATION,
        ACC_vs_PRJ_PAGINATION,
        ACC_SP_ACC_PAGINATION,
        AVAILABLE_SPECIAL_ACCOUNT,

        ACCOUNTING = 4200,
        ACCOUNT_COMPONENTS,
        LOOKUP_ACCOUNT,
        LOOKUP_DETAILACC_ACCOUNT,
        LOOKUP_COST_CENTER,
        LOOKUP_PROJECT,
        DETAIL_ACC_COMPONENTS,
        COST_CENTER_COMPONENTS,
        PROJECT_COMPONENTS,
        LOAD_ACC,
        LOAD_CUSTOMER_ACC,
        LOAD_ACCOUNT_BY_FULL_ID,
        LOAD_DETAILACC_BY_DET_ID,
        LOAD_COST_CENTER_BY_CC_ID,
        LOAD_PROJECT_BY_PRJ_ID,

        /// <summary>
        /// ACC_VECTOR, AUTHENTICATION and PRINT are lone bases at 4300, 5000 and 5300, with no
        /// members counted after them.
        /// </summary>
        ACC_VECTOR = 4300,

        AUTHENTICATION = 5000,

        SYNC = 5100,
        SYNC_VALIDATION,
        SYNC_PAGINATION,
        NEED_TO_SYNC_GROUP,
        SYNC_DELETE_QUERIS,
        GET_SYNC_HISTORY,
        UPDATE_SYNC_HISTORY,
        IS_SUB_GROUP_MODIFIED,

        SETTING = 5200,
        GET_APP_OPTIONS,
        GET_OPTIONS,
        GET_APP_RIGHTS,
        GET_RIGHTS,
        GROUP_ACC_ACCESS,
        CODE_LENGTH,
        ALL_USER,

        PRINT = 5300,

        FIREBASE = 5400,
        GET_IMAGE_ID,

        /// <summary>
        /// TOUR_LEADER runs 6000 to 6013; BROKER, GEOLOCATION, LEADER and TARGET follow at bases
        /// 100 apart, with GEOLOCATION and TARGET ending at 6215 and 6415.
        /// </summary>
        TOUR_LEADER = 6000,
        TOUR_LEADER_LOAD_TOUR,
        TOUR_LEADER_ADD_TOUR,
        TOUR_LEADER_UPDATE_TOUR,
        TOUR_LEADER_DELETE_TOUR,
        TOUR_LEADER_ACTIVATION_TOUR,
        TOUR_LEADER_ADD_TOUR_CUSTOMER,
        TOUR_LEADER_DELETE_TOUR_CUSTOMER,
        TOUR_LEADER_LOAD_TOUR_CUSTOMER_LIST,
        TOUR_LEADER_UPDATE_TOUR_CUSTOMER,
        TOUR_LEADER_SORT_TOUR_CUSTOMER_LIST,
        TOUR_LEADER_ACTIVATION_TOUR_CUSTOMER,
        TOUR_LEADER_ADD_TOUR_CUSTOMER_LIST,
        TOUR_LEADER_LOAD_TOUR_CUSTOMER_INFO_LIST,

        BROKER = 6100,
        LOAD_BROKER_TOUR_INFO,
        REJECT_TOUR_VISIT,
        LOAD_BROKER_TOUR,
        SET_TOUR_VISIT_LOCATION,
        VALIDATION_DOC_BEFORE_SENDING,
        TOUR_IS_DONE,

        GEOLOCATION = 6200,
        GEOLOCATION_CAPITAL_CITY,
        GEOLOCATION_INSERT,
        GEOLOCATION_INSERT_CUSTOMER_GEOLOCATION,
        GEOLOCATION_DELETE_CUSTOMER_GEOLOCATION,
        GEOLOCATION_DELETE,
        GEOLOCATION_SET_DEFAULT,
        GEOLOCATION_GET_DEFAULT,
        GEOLOCATION_CUSTOMER_ADDR,
        GEOLOCATION_UPDATE_ADDR,
        GEOLOCATION_LOCATION_S2E,
        GEOLOCATION_IS_REGISTER,
        GEOLOCATION_REVERSE_GEOCODING,
        GEOLOCATION_SEARCH_API,
        GEOLOCATION_STATIC_MAP,
        GEOLOCATION_PROXIMITY_SEARCH,

        LEADER = 6300,
        LEADER_LOAD_BROKER_INFO,
        LEADER_LOAD_TOUR_LIST_BY_USER_ID,
        LEADER_ADD_BROKER_TOUR,
        LEADER_UPDATE_BROKER_TOUR,
        LEADER_LOAD_TOUR_VISIT_LIST,
        LEADER_IS_BROKER_TRACKING_EXIST,
        LEADER_LOAD_TRACKING_BROKER_GEOLOCATION,
        LEADER_DELETE_BROKER_TOUR,
        LEADER_CANCEL_BROKER_TOUR,
        LEADER_LOAD_TOUR_BROKER_INFO,
        LEADER_CHECK_ACCESS_DOC_INFO,
        LEADER_MONTHLY_COMMISSION,
        LEADER_BROKERS,
        LEADER_BROKER_TOUR_STATUS,

        TARGET = 6400,
        TARGET_CREATE,
        TARGET_UPDATE,
        TARGET_DELETE,
        TARGET_LOAD_LIST,
        TARGET_UPDATE_ARTICLE,
        TARGET_DELETE_ARTICLE,
        TARGET_LOAD_ARTICLE_LIST,
        TARGET_MERCHANDISE_ARTICLE_LOAD_LIST,
        TARGET_SAVE_ARTICLE_LIST,
        TARGET_LOAD_ID_NAME_LIST,
        TARGET_SAVE_BROKER_TARGET,
        TARGET_DELETE_BROKER_TARGET,
        TARGET_LOAD_BROKER_TARGET_LIST,
        TARGET_LOAD_SP_BROKER_MERCH_LIST,
        TARGET_IS_TARGET_ASSIGNED,

        CARTABLE = 7000,
        CARTABLE_GROUPS_NOT_FOUND,
        CARTABLE_GROUPS_BAD_REQUEST,
    }
    public enum SubsystemsId
    {
        /// <summary>
        /// Starts at 1, giving FISCAL_SYS 1 through SALESPURCHASE_SYS 5; 0 names no member.
        /// </summary>
        FISCAL_SYS = 1,
        CHECK_SYS,
        CASH_SYS,
        INVENTORY_SYS,
        SALESPURCHASE_SYS
    }

    public enum TourVisitStatus
    {
        /// <summary>
        /// REGISTERED is 1, the rejection reasons take 2 to 6, and the cancellations start at 100,
        /// so a new rejection reason appended after 6 still stays below the cancellation range.
        /// </summary>
        NONE = 0,
        REGISTERED = 1,
        REJECTED_CLOSED_SHOP = 2,
        REJECTED_CORONA_VIRUS = 3,
        REJECTED_NO_CUSTOMER_NEED = 4,
        REJECTED_ANOTHER_REASON = 5,
        REJECTED_NO_ACCESS_TO_CUSTOMER = 6,
        CANCELED_TOUR = 100,
        CANCELED_INACTIVE_BROKER = 101,
        CANCELED_REMOVE_BROKER = 102,
    }

    public enum TourVisitValidation
    {
        /// <summary>
        /// VALID is 1 and INACTIVE_CUSTOMER 2 by implicit numbering; CANCELED_TOUR is 100, the same
        /// number as TourVisitStatus.CANCELED_TOUR.
        /// </summary>
        NONE = 0,
        VALID,
        INACTIVE_CUSTOMER,
        CANCELED_TOUR = 100,
    }

    public enum TrackingType
    {
        BROKER_TRACKING = 0
    }

    public enum WebServiceId
    {
        WEB_SERVICE_NONE = 0,
        WEB_SERVICE_ID_SP = 1,
        WEB_SERVICE_ID_ST = 2,
    }

    public enum WebServiceStatus
    {
        WEB_SERVICE_STATUS_NONE = 0,
        WEB_SERVICE_STATUS_NEED_REBUILD_QUERIES = 1,
    }
    public enum WrapperConfigurationErrorCode
    {
        /// <summary>
        /// Configuration errors occupy 80 to 88, above every WrapperErrorCode value, which ends at
        /// 35, so the two sets share only NoError, -2.
        /// </summary>
        NoError = -2, //Actually Successful Operation
        IsNotAndroidWorkSpace = 80,
        InvalidUserGroupId = 81,
        InvalidAccessAndroidUserToAndroidWorkspace = 82,
        ChangedFromLeaderRoleToBroker = 83,
        ChangedFromLeaderRoleToVisitor = 84,
        ChangedFromBrokerRoleToVisitor = 85,
        ChangedFromBrokerRoleToLeader = 86,
        ChangedFromVisitorRoleToBroker = 87,
        ChangedFromVisitorRoleToLeader = 88,
    }

    public enum WrapperErrorCode
    {
        /// <summary>
        /// Values run from -2 to 35 without gaps. 0 is InvalidUserName here but SuccessfulOperation
        /// in WrapperSuccessfulCode, so a bare 0 can only be read once the enum it came from is
        /// known.
        /// </summary>
        NoError = -2, //Actually Successful Operation
        NotFoundMobileWorkSpace = -1,
        InvalidUserName = 0,
        InvalidPassword = 1,
        InvalidUserAccessFPId = 2,
        NotFoundCrrentFPId = 3,
        InvalidUserAccessRequest = 4,
        InvalidServiceAccessType = 5,
        InvalidInputParams = 6,
        DbConnectionError = 7,
        UnknownServerError = 8,
        InvalidService = 9,
        InvalidRequest = 10,
        InvalidClientVersion = 11,
        InvalidWebserviceVersion = 12,
        NotFoundUserGroup = 13,
        ErrorOnSaveUserSession = 14,
        InvalidCheckSum = 15,
        NotFoundUser = 16,
        RepeatedName = 17,
        RepeatedSubscriptionNo = 18,
        InsertServerError = 19,
        InvalidAccessAndroidUser = 20,
        InvalidServerConnection = 21,
        InvalidUserAccessWSId = 22,
        InvalidAccessToApplication = 23,
        ErrorOnSaveGeolocationPoint = 24,
        ErrorOnCreateActivityInCartable = 25,
        ErrorOnNoAccessToCreateCartableActivity = 26,
        ErrorOnNoAccessToReferringActivityCartable = 27,
        ErrorOnNoAccessToCreateCartableSecretActivity = 28,
        ErrorOnNoAccessToSendFormToCartable = 29,
        ErrorOnNoAccessToSendListToCartable = 30,
        ErrorOnAccessToWorkspaceInfo = 31,
        ExceptionError = 32,
        UpdateServerError = 33,
        DeleteServerError = 34,
        AlreadyAssigned = 35,
    }
    public enum WrapperSuccessfulCode
    {
        SuccessfulOperation = 0,
    }
}
