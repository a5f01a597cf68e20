/*
 * Declares enums for database object kinds and relation attribute bits.
 */
namespace ElvaTo
{
    public enum LanlafenDbObjectType { TABLE, RELATION, QUERY, FORM, REPORT, RECORD_SET, FIELD, INDEX, REPORT_QUERY, USER_REPORT, VIEW, KEY, LINK, FUNCTION, TRIGGER, XPROC, ASSEMBLY, NONE }

    public enum LanlafenRelationAttributeEnum
    {
        dbRelationNone = 0,
        /// <summary>
        /// The nonzero values are distinct powers of two, so they combine with bitwise OR; for
        /// example, Unique | DeleteCascade gives 4097.
        /// </summary>
        dbRelationUnique = 1,
        dbRelationDontEnforce = 2,
        dbRelationInherited = 4,
        dbRelationUpdateCascade = 256,
        dbRelationDeleteCascade = 4096,
        dbRelationLeft = 16777216,
        dbRelationRight = 33554432,
    }
}
