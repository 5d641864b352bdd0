/*
 * Keeps the set of project generators, each identified by its language and framework pair, and
 * resolves a requested pair to one of them. It starts with three built-in C# generators. Plugin
 * DLLs from a directory can be added at runtime, and a plugin replaces any generator registered
 * for the same pair. Planned only maps combination keys to text and is never consulted by Find.
 */
using System.Reflection;
using AlriMex.Generators.CSharp;

namespace AlriMex.Generators;

public sealed class GeneratorRegistry
{
    /// <summary>
    /// Find takes the first match, so list order decides which generator wins for a pair.
    /// </summary>
    private readonly List<IProjectGenerator> _generators;

    public GeneratorRegistry()
    {
        _generators =
        [
            new SeleniumCSharpGenerator(),
            new PlaywrightCSharpGenerator(),
            new AppiumCSharpGenerator(),
        ];
    }

    public IReadOnlyList<IProjectGenerator> All => _generators;

    /// <summary>
    /// String equality here is ordinal and case-sensitive, so callers must pass exact casing; a
    /// null result means no generator handles that pair.
    /// </summary>
    public IProjectGenerator? Find(string language, string framework) =>
        _generators.FirstOrDefault(g => g.Language == language && g.Framework == framework);

    /// <summary>Loads external generator assemblies (plugin SDK, v1): every public, instantiable
    /// IProjectGenerator type in each DLL. Returns how many were registered.</summary>
    public int LoadPlugins(string directory)
    {
        // A missing directory counts as zero plugins rather than an error.
        if (!Directory.Exists(directory))
        {
            return 0;
        }
        var loaded = 0;
        foreach (var dll in Directory.EnumerateFiles(directory, "*.dll"))
        {
            // A native or other non-.NET DLL is passed over; from an assembly with types that
            // cannot load, the ones that did load still count.
            Type[] all;
            try { all = Assembly.LoadFrom(dll).GetTypes(); }
            catch (ReflectionTypeLoadException e) { all = e.Types.OfType<Type>().ToArray(); }
            catch (BadImageFormatException) { continue; }
            var types = all
                .Where(t => typeof(IProjectGenerator).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false })
                .ToArray();
            foreach (var type in types)
            {
                // Needs a parameterless constructor; if construction fails, the exception leaves
                // LoadPlugins and stops the remaining DLLs.
                var generator = (IProjectGenerator)Activator.CreateInstance(type)!;
                // Removing first lets the DLL processed last win: two plugins both offering one
                // pair leave only the later one.
                _generators.RemoveAll(g => g.Language == generator.Language && g.Framework == generator.Framework);
                _generators.Add(generator);
                // Replacements still count, so the result is instances created, not list growth.
                loaded++;
            }
        }
        return loaded;
    }

    /// <summary>Documented-but-not-yet-generable combos, with the phase that adds each one.</summary>
    public static readonly Dictionary<string, string> Planned = new()
    {
        ["java/selenium"] = "Phase 10 (JUnit 5 + Selenium, Maven)",
        ["java/playwright"] = "Phase 10 (JUnit 5 + Playwright for Java, Maven)",
        ["python/selenium"] = "Phase 11 (pytest + selenium)",
        ["python/playwright"] = "Phase 11 (pytest-playwright)",
        ["javascript/selenium"] = "Phase 12 (Mocha + selenium-webdriver)",
        ["javascript/playwright"] = "Phase 12 (Playwright Test)",
        ["typescript/selenium"] = "Phase 12 (Mocha + selenium-webdriver, TypeScript)",
        ["typescript/playwright"] = "Phase 12 (Playwright Test, TypeScript)",
        ["java/appium"] = "Mobile phase M4 (JUnit 5 + Appium java-client)",
        ["python/appium"] = "Mobile phase M4 (pytest + Appium-Python-Client)",
        ["javascript/appium"] = "Mobile phase M4 (WebdriverIO)",
        ["typescript/appium"] = "Mobile phase M4 (WebdriverIO, TypeScript)",
    };
}
