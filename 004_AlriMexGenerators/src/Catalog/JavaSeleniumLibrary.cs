/*
 * Turns scanned pages into Java 17 Selenium locators laid out as a Maven project. Write puts one
 * final class per page under the source path derived from the package. Each class holds a By
 * constant per element, with optional list constants for alternatives, frames and shadow hosts. By
 * and Relative mirror the C# Selenium writer with Java method names. Pom supplies the build file,
 * and the README comes from the C# writer's shared template.
 */
using System.Text;
using AlriMex.Core.Model;

namespace AlriMex.Generators.Catalog;

/// <summary>Java 17 + Selenium (ADR-008 options): `public static final By NAME` constants with `RelativeLocator`/unsupported strategies noted.</summary>
public sealed class JavaSeleniumLibrary : LibraryWriter
{
    public override string Language => "java";
    public override string Framework => "selenium";
    /// <summary>
    /// On Windows the Maven launcher is a .cmd script, so the command name changes by platform; -B
    /// runs Maven non-interactively and -q limits output to errors.
    /// </summary>
    public override (string Program, string[] Args)? VerifyCommand => (OperatingSystem.IsWindows() ? "mvn.cmd" : "mvn", new[] { "-q", "-B", "compile" });

    public static string By(LocatorCandidate c) => c.Strategy switch
    {
        "id" => $"By.id({LanguageSupport.Java(c.Value)})",
        "name" => $"By.name({LanguageSupport.Java(c.Value)})",
        "xpath" => $"By.xpath({LanguageSupport.Java(c.Value)})",
        "linkText" => $"By.linkText({LanguageSupport.Java(c.Value)})",
        "partialLinkText" => $"By.partialLinkText({LanguageSupport.Java(c.Value)})",
        "className" => $"By.className({LanguageSupport.Java(c.Value)})",
        "tagName" => $"By.tagName({LanguageSupport.Java(c.Value)})",
        "relative" => Relative(c.Value),
        _ => $"By.cssSelector({LanguageSupport.Java(c.Value)})",
    };

    private static string Relative(string value)
    {
        var (tag, relation, anchorStrategy, anchor) = CatalogModel.SplitRelative(value);
        // Relation names match RelativeLocator's methods one to one; anything else, including
        // "below", becomes below.
        var method = relation switch { "above" => "above", "near" => "near", "toLeftOf" => "toLeftOf", "toRightOf" => "toRightOf", _ => "below" };
        var anchorExpr = By(new LocatorCandidate { Strategy = anchorStrategy, Value = anchor });
        return $"RelativeLocator.with(By.tagName({LanguageSupport.Java(tag)})).{method}({anchorExpr})";
    }

    public override IEnumerable<GeneratedFile> Write(IReadOnlyList<LibraryPage> pages, LibraryContext ctx)
    {
        // Maven expects sources under one folder per package segment, so "com.acme.shop" gives
        // src/main/java/com/acme/shop.
        var dir = "src/main/java/" + ctx.Package.Replace('.', '/');
        foreach (var page in pages)
        {
            var sb = new StringBuilder(Header(ctx, "//"));
            sb.Append($"package {ctx.Package};\n\nimport java.util.List;\nimport org.openqa.selenium.By;\nimport org.openqa.selenium.support.locators.RelativeLocator;\n\n");
            sb.Append($"/** {LanguageSupport.Comment(page.PageName)} — {LanguageSupport.Comment(page.Url)} ({page.Elements.Count} elements). */\n");
            // The private constructor keeps the constant-holder class from being instantiated.
            sb.Append($"public final class {page.ClassBase}PageLocators {{\n    private {page.ClassBase}PageLocators() {{\n    }}\n\n");
            foreach (var e in page.Elements.Where(e => e.Selenium.Count > 0))
            {
                // Constant names are upper snake case, and the alternatives, frames and
                // shadow-host lists add _ALTERNATIVES, _FRAMES and _SHADOW_HOSTS to that name.
                var name = LanguageSupport.UpperSnake(e.BaseName);
                sb.Append($"    /** {Summary(e, e.Selenium[0])} */\n");
                sb.Append($"    public static final By {name} = {By(e.Selenium[0])};\n");
                // List.of builds an unmodifiable list, so callers cannot change these public
                // static final lists.
                if (e.Selenium.Count > 1)
                    sb.Append($"    public static final List<By> {name}_ALTERNATIVES = List.of({string.Join(", ", e.Selenium.Skip(1).Select(By))});\n");
                if (e.Frames.Count > 0)
                    sb.Append($"    public static final List<String> {name}_FRAMES = List.of({string.Join(", ", e.Frames.Select(LanguageSupport.Java))});\n");
                if (e.ShadowHosts.Count > 0)
                    sb.Append($"    public static final List<String> {name}_SHADOW_HOSTS = List.of({string.Join(", ", e.ShadowHosts.Select(LanguageSupport.Java))});\n");
                sb.Append('\n');
            }
            // The buffer ends in a blank line here in every case, after the last element or after
            // the constructor when none was written, so dropping one character leaves the closing
            // brace directly below.
            sb.Length -= 1;
            sb.Append("}\n");
            yield return new GeneratedFile($"{dir}/{page.ClassBase}PageLocators.java", sb.ToString());
        }
        // The suffix ends the artifactId, giving "<project segment>-locators-selenium".
        yield return new GeneratedFile("pom.xml", Pom(ctx, "selenium", "org.seleniumhq.selenium", "selenium-java", "4.51.0"));
        yield return new GeneratedFile("README.md", CSharpSeleniumLibrary.Readme(ctx, "Java 17 · Selenium 4.51",
            "driver.findElement(OrderPageLocators.FULL_NAME).sendKeys(\"Ada\");", "mvn -q compile"));
    }

    /// <summary>
    /// groupId is the package without its last segment, so "com.acme.shop" gives "com.acme"; a
    /// package with no dot is its own groupId.
    /// </summary>
    internal static string Pom(LibraryContext ctx, string suffix, string group, string artifact, string version) =>
        $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <project xmlns="http://maven.apache.org/POM/4.0.0" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance"
                 xsi:schemaLocation="http://maven.apache.org/POM/4.0.0 https://maven.apache.org/xsd/maven-4.0.0.xsd">
          <modelVersion>4.0.0</modelVersion>
          <groupId>{(ctx.Package.Contains('.') ? ctx.Package[..ctx.Package.LastIndexOf('.')] : ctx.Package)}</groupId>
          <artifactId>{LanguageSupport.PackageSegment(ctx.ProjectName)}-locators-{suffix}</artifactId>
          <version>1.0.0</version>
          <properties>
            <maven.compiler.release>17</maven.compiler.release>
            <project.build.sourceEncoding>UTF-8</project.build.sourceEncoding>
          </properties>
          <dependencies>
            <dependency>
              <groupId>{group}</groupId>
              <artifactId>{artifact}</artifactId>
              <version>{version}</version>
            </dependency>
          </dependencies>
        </project>

        """.ReplaceLineEndings("\n");
}
