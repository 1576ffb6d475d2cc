// Stand-in for the game's formulas and resources: LazyExpression (a formula's text, and the plain value
// it stands for when the text is just a number or true/false), GameRes (named numbers held by the player
// and world objects), the resource systems and icon configs, Param's formatting, and a language's text
// asset (LL). Written from the plugins' calls only.
using System;
using System.Collections.Generic;
using System.Globalization;
using LazyBearTechnology;

public partial class LazyExpressionBase
{
    private string rawExpression;

    /// <summary>0 none, 1 number, 2 bool.</summary>
    private int pureValueType;
    private float pureValueFloat;
    private bool pureValueBool;

    public LazyExpressionBase(string expression)
    {
        rawExpression = expression ?? "";
        if (float.TryParse(rawExpression, NumberStyles.Float, CultureInfo.InvariantCulture, out pureValueFloat)) pureValueType = 1;
        else if (bool.TryParse(rawExpression, out pureValueBool)) pureValueType = 2;
    }

    public bool HasPureValue => pureValueType != 0;
    public string GetRawExpressionString() => rawExpression;
}

public partial class LazyExpression : LazyExpressionBase
{
    public LazyExpression(string expression) : base(expression) { }

    public bool HasExpression => GetRawExpressionString().Length > 0;
}

/// <summary>A named number added by a def, such as an item's on-use effect.</summary>
public partial class ExpressionGameRes
{
    public string name;
    public LazyExpression expression;
}

/// <summary>Named numbers; a name may have a system that works its value out instead.</summary>
public partial class GameRes
{
    public List<GameResAtom> List = new List<GameResAtom>();
    public Dictionary<string, GameResSystemBase> GameResSystems = new Dictionary<string, GameResSystemBase>();

    public List<string> TypesList => List.ConvertAll(a => a.type);

    public bool Has(string type) => List.Exists(a => a.type == type);

    /// <summary>The stored value, whatever system the name has.</summary>
    public float GetWithoutSystemsCheck(string type, float defaultValue = 0f) => List.Find(a => a.type == type)?.value ?? defaultValue;

    /// <summary>The value through the name's system when it has one.</summary>
    public float Get(string type, float defaultValue = 0f) =>
        GameResSystems.TryGetValue(type, out GameResSystemBase system) && system != null ? system.Get() : GetWithoutSystemsCheck(type, defaultValue);

    public int GetInt(string type) => (int)Get(type);
}

/// <summary>Works out one resource's value; the base hands back the value it holds.</summary>
public partial class GameResSystemBase
{
    public float value;

    public virtual float Get() => value;
}

/// <summary>A stat's definition: its resource and its bounds.</summary>
public partial class GameResSystemDef : BalanceBaseObject
{
    public string ResId;
    public LazyExpression max, min;
}

public enum GameResIconType
{
    Common,
}

public partial class GameResIconConfig
{
    public string resName;
    public GameResIconType type;
    public string iconName;
}

/// <summary>The icons resources are shown with; a run fills them.</summary>
public static partial class GameResDisplayConfig
{
    public static List<GameResIconConfig> configs = new List<GameResIconConfig>();

    public static GameResIconConfig GetConfigForRes(string resName, GameResIconType type) => configs.Find(c => c.resName == resName && c.type == type);
}

public static partial class Param
{
    /// <summary>A resource as text: its name and value joined by the given function.</summary>
    public static string ToFormattedString(GameResAtom atom, bool option1, Func<string, string, string> join, bool option2, bool option3, object extra) =>
        join(atom.type, atom.value.ToString(CultureInfo.InvariantCulture));
}

namespace LazyBearTechnology
{
    /// <summary>One named number of a GameRes.</summary>
    public partial class GameResAtom
    {
        public string type;
        public float value;
    }
}

namespace LazyExpressions
{
    /// <summary>The Almanac imports this namespace (Data/Week.cs); nothing in it is called.</summary>
    internal static class Namespace { }
}

namespace LazyBearTechnology
{
    /// <summary>One language's texts (a Locales/lng_* asset): ids and texts by entry, and aliases that
    /// send one id on to another.</summary>
    public partial class LL : UnityEngine.ScriptableObject
    {
        public List<string> textIds = new List<string>();
        public List<string> texts = new List<string>();
        public List<string> aliases1 = new List<string>();
        public List<string> aliases2 = new List<string>();

        public int TextEntryCount => textIds.Count;
        public string GetTextIdAt(int index) => textIds[index];
        public string GetTextWithMarkup(int index) => texts[index];
    }
}

namespace Wish
{
    /// <summary>The Almanac imports this namespace (Data/Graveyard.cs); nothing in it is called.</summary>
    internal static class Namespace { }
}
