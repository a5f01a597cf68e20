/*
 * Gives each checked form its rights-table id as an explicit int from 1 to 13, so these numbers
 * must not be renumbered while the table keeps its ids.
 */
namespace MinoTo
{
    /// <summary>The forms whose rights SEC_GetRight checks, with their rights-table ids.</summary>
    public enum ACC_FORM : int
    {
        Order = 1,
        PayImprest = 2,
        PayImprestArticle = 3,
        BinAppendices_F = 4,
        Cartable_to_do = 5,
        Cartable_ref = 6,
        Cartable_archive = 7,
        Cartable_folder = 8,
        Diagram = 9,
        fmPOMProducingInfo = 10,
        strPartyIndivid = 11,
        FLD_CODE_MULTI_PROJECT_SCREEN = 12,
        FLD_CODE_PLUGIN_LOADED_PROJECTS_SCREEN = 13
    }
}
