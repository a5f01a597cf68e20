using BaseServices.Services;
using LanlafenCodePageServices;

namespace BaseServices.Models
{
    /// <summary>
    /// Base of the models whose text fields come from the databases in the legacy code page:
    /// their getters and setters convert through _codepageService.
    /// </summary>
    public class BaseModel
    {
        protected readonly ICodepageConvertor _codepageService = new CodepageConvertor();
    }
}
