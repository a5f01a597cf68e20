/*
 * Bundles an account, detail account, cost center and project with an optional code into one JSON
 * object whose keys are camelCase.
 */
using Newtonsoft.Json;


/// <summary>
/// دسته بندی اطلاعات حسابداری
/// </summary>
namespace BaseServices.Models
{
    public class ACCVector:BaseModel
    {
		/// <summary>
		/// Every nested object starts as a new empty instance, so callers can set nested fields
		/// without null checks; ACCCode alone stays null until it is assigned.
		/// </summary>
		public ACCVector()
		{
			Account = new Account();
			DetailAcc = new DetailAcc();
			CostCenter = new CostCenter();
			Project = new Project();
			ACCCode = null;
		}

		[JsonProperty("account")]
        public Account Account { get; set; }

		[JsonProperty("detailAcc")]
		public DetailAcc DetailAcc { get; set; }

		[JsonProperty("costCenter")]
		public CostCenter CostCenter { get; set; }

		[JsonProperty("project")]
		public Project Project { get; set; }

		[JsonProperty("accCode")]
		public string? ACCCode { get; set; }
	}
}
