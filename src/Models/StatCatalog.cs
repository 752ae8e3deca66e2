/*
 * Turns raw stat id-to-value pairs into labelled, formatted lines, grouped and ordered for
 * display. Known ids take their Spanish name, group and percent flag from the catalog, and any
 * other id goes to Otros.
 */
namespace AionDpsMeter.Services.Models;

using System.Globalization;

public static class StatCatalog
{
    /// <summary>
    /// Fixed Spanish culture, so numbers use comma decimals and dot grouping whatever the machine
    /// locale is.
    /// </summary>
    static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>
    /// Display order of the groups, because Arrange sorts groups by their position in this array.
    /// </summary>
    public static readonly string[] Groups = { "Ataque", "Defensa", "Crítico", "Velocidad", "Otros" };

    // id → (nombre, grupo, porcentual).
    static readonly Dictionary<ushort, (string Name, string Group, bool Pct)> Known = new()
    {
        [317] = ("Ataque del equipo", "Ataque", false),
        [19]  = ("Ataque base", "Ataque", false),
        [31]  = ("Ataque máximo", "Ataque", false),
        [33]  = ("Ataque mínimo", "Ataque", false),
        [282] = ("Velocidad de combate", "Velocidad", true),
        [425] = ("Aumento de ataque", "Ataque", true),
        [44]  = ("Aumento de daño crítico", "Crítico", true),
        [56]  = ("Ataque PvE", "Ataque", false),
        [32]  = ("Aumento de daño del arma", "Ataque", true),
        [50]  = ("Ataque contra jefes", "Ataque", false),
        [28]  = ("Aumento de daño", "Ataque", true),
        [379] = ("Aumento de daño PvE", "Ataque", true),
        [520] = ("Aumento de daño contra jefes", "Ataque", true),
        [589] = ("Aumento de daño frontal", "Ataque", true),
        [102] = ("Aumento de daño por la espalda", "Ataque", true),
        [483] = ("Daño contra Congni", "Ataque", true),
        [485] = ("Daño contra Fera", "Ataque", true),
        [487] = ("Daño contra Naturaleza", "Ataque", true),
        [489] = ("Daño contra Varien", "Ataque", true),
        [442] = ("Perfecto", "Crítico", true),
        [443] = ("Golpe aplastante (Smite)", "Crítico", true),
    };

    /// <summary>Agrega los valores crudos del atacante en grupos ordenados y legibles.</summary>
    public static IReadOnlyList<StatGroup> Arrange(IReadOnlyDictionary<ushort, int> values)
    {
        // Percentage stats are stored times 100, so 1250 becomes "12,5 %", and plain values use
        // N0, so 12345 becomes "12.345". Within each group, catalogued ids come first and then
        // ascending id, and unknown ids are labelled "Otros (id N)". Empty input yields an empty
        // list.
        return values
            .Select(v => Known.TryGetValue(v.Key, out var m)
                ? (Group: m.Group, Line: new StatLine(v.Key, m.Name,
                      m.Pct ? (v.Value / 100.0).ToString("0.##", Es) + " %"
                            : v.Value.ToString("N0", Es)))
                : (Group: "Otros", Line: new StatLine(v.Key, $"Otros (id {v.Key})", v.Value.ToString("N0", Es))))
            .GroupBy(x => x.Group)
            .OrderBy(g => Array.IndexOf(Groups, g.Key))
            .Select(g => new StatGroup(g.Key, g.Select(x => x.Line)
                .OrderBy(l => Known.ContainsKey(l.Id) ? 0 : 1).ThenBy(l => l.Id).ToList()))
            .ToList();
    }
}
