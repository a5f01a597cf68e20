/*
 * Two plain enums: an access type valued 0, 1, 2, 4 and 8, and a version-control scope valued 0 to
 * 2.
 */
namespace BaseServices.Models
{
    public enum LanlafenServiceAccesType
    {
        None = 0,
        Desktop,
        Web,
        Android = 4,
        ThirdParty = 8
    }

    public enum VersionControlType
    {
        Lanlafen = 0,
        Application,
        All
    }
}
