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
		PRINT_POS = 6
	}
}
