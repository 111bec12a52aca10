/*
 * Enumerations for the home page mode and the action a refresh takes.
 */
namespace Elvilin.App.Config;

public enum HomePageMode
{
    Legacy,
    Favorites
}

public enum HomeRefreshAction
{
    Create,
    Keep,
    Recreate
}
