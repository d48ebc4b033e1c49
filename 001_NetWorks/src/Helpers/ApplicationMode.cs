/*
 * The interface mode saved in the settings: Normal hides the advanced tools, Advanced shows them.
 */
namespace NetWorks.Helpers;

public enum ApplicationMode
{
    Normal,
    Advanced
}
