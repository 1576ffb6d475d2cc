namespace Almanac.Data;

/// <summary>
/// The item filters. Their buttons follow this order, and the names are stored as the option
/// keys, so a renamed member forgets a stored choice.
/// </summary>
internal enum ItemShow
{
    All,
    Have,
    CanMake,
    Sold,
    Bought,
    NotStudied,
    Studied,
    Seeds,
    Food,
    Ingredients,
    AlchemyProducts,
    RunesRed,
    RunesGreen,
    RunesBlue,
    BuildMaterials,
    Tools,
    Fish,
    Fuel,
    BodyParts,
    Quest
}
