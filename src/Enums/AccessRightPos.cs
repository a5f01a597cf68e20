namespace BaseServices.Enums
{
	/// <summary>
	/// Values are zero-based positions, from 0 to 6, passed to SEC_GetRight, so renumbering them
	/// changes which right is checked.
	/// </summary>
	public enum AccessRightPos : int
	{
		// Summary:
		//     View folder
		VIEW_POS = 0,
		// Summary:
		//     Add new folder
		APPEND_POS = 1,
		// Summary:
		//     Modify folder
		MODIFY_POS = 2,
		// Summary:
		//     Delete folder
		DELETE_POS = 3,
		// Summary:
		//     Search folder
		SEARCH_POS = 4,
		// Summary:
		//     Filter folder
		FILTER_POS = 5,
		// Summary:
		//     Print folder
		PRINT_POS = 6,
		EXPORT_POS = 7,
		PARAM_POS = 8,
		// The names that the data layer and the controllers use.
		View = VIEW_POS, Read = VIEW_POS, R = VIEW_POS,
		AddNew = APPEND_POS, New = APPEND_POS, Insert = APPEND_POS, C = APPEND_POS, modAdd = APPEND_POS,
		Edit = MODIFY_POS, Modify = MODIFY_POS, U = MODIFY_POS, Editable = MODIFY_POS,
		Delete = DELETE_POS, Remove = DELETE_POS,
		Ejra = SEARCH_POS, PBAR_SEARCH = SEARCH_POS,
		Filter = FILTER_POS, CanFilter = FILTER_POS, PBAR_FILTER = FILTER_POS, Arp6_Filter = FILTER_POS,
		Print = PRINT_POS, PBAR_PRINT = PRINT_POS,
		Export = EXPORT_POS,
		Param1 = PARAM_POS,
		// Cartable rights
		Secret = 4, SecretRef = 5, SendRef = 6, SendSecret = 7, SendSekke = 8, RefactorSecret = 9, RequestForAction = 10
	}
}
