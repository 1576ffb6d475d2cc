/*
 * Describes one recipe-like entry, keyed by a kind prefix plus its id, which holds the definition
 * matching its kind. It also holds the places that offer it, its needs, its outcome ids, and the
 * perk and worker tags its expressions read. The display name comes from the definition that
 * matches the kind, and is rebuilt only when Recipes.Language changes. The icon is also chosen by
 * kind.
 */
using System.Collections.Generic;
using MelviRix;
using LazyBearTechnology;
using UnityEngine;
namespace Almanac.Data;

/// <summary>One craft, building, town project, or alchemy formula.</summary>
internal sealed class Entry
{
    internal Entry(EntryKind kind, string id) { Kind = kind; Id = id; Key = KeyOf(kind, id); }
    /// <summary>
    /// The prefix keeps ids from different kinds apart, so a Craft with id "x" gets the key
    /// "craft:x"; any kind not listed here falls to "formula:".
    /// </summary>
    internal static string KeyOf(EntryKind kind, string id) => (kind switch
    {
        EntryKind.Craft => "craft:", EntryKind.Building => "build:",
        EntryKind.TownProject => "town:", _ => "formula:"}) + id;

    internal EntryKind Kind { get; }
    internal string Id { get; }
    internal string Key { get; }
    internal CraftDef Craft;
    internal BuildingDef Building;
    internal TownBuildingDef Town;
    internal AlchemyFormulaDef Formula;

    internal string OutputId;               //one link from output to recipe
    internal bool IsFactory;
    internal TechDef Tech;

    private string name, nameLang;          //the name, cached per language
    internal string Name
    {
        get
        {
            string lang = Recipes.Language;
            // nameLang starts null, so the first read always builds the name, and a language
            // switch rebuilds it once.
            if (nameLang != lang)
            {
                name = Kind switch
                {
                    EntryKind.Craft => Names.CraftName(Craft),
                    EntryKind.Building => Names.BuildingName(Building),
                    EntryKind.TownProject => Names.TownBuildingName(Town),
                    _ => Names.ItemName(Id)
                };
                nameLang = lang;
            }
            return name;
        }
    }

    internal readonly List<string> Places = new();      //workshops / stations that offer it
    internal string Group = "";                          //place groups, as signified keys
    internal readonly List<NeedItemData> Needs = new();
    internal readonly List<string> Makes = new();       //outcome item ids
    internal readonly HashSet<string> PerkReads = new(System.StringComparer.Ordinal);   //Perks.Has targets the expressions read
    internal readonly HashSet<string> WorkerReads = new(System.StringComparer.Ordinal); //tags the expressions read off their workers
    internal Sprite Icon()
    {
        return Kind switch
        {
            EntryKind.Building => Names.BuildingIcon(Building),
            EntryKind.TownProject => Names.Sprite(Town.BuildResultIcon) ?? Names.Sprite("i_b_blueprint_placeholder"),
            _ => Names.ItemIcon(OutputId)
        };
    }
    public override string ToString() => Key;
}
