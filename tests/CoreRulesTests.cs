/*
 * Unit tests for the core rules that code generation and recording rely on. They cover locator
 * ranking and element identity, sensitivity classification, path and identifier sanitizing, the
 * CSV codec, the shared data files and per-language helpers. A final test resolves secrets from
 * environment variables. Most tests call static helpers with inline values. The shared-data test
 * starts from ReplayTests.OrderProject and changes one step.
 */
using AlriMex.Core.Data;
using AlriMex.Core.Locators;
using AlriMex.Core.Model;
using AlriMex.Core.Security;
using AlriMex.Diagnostics;
using AlriMex.Generators.Catalog;
using static AlriMex.Tests.ReplayTests;

namespace AlriMex.Tests;

public sealed class CoreRulesTests
{
    [Fact]
    public void Ranking_puts_stable_unique_locators_first_and_keeps_a_choice_already_made()
    {
        // Each candidate shows one ranking factor: a positional xpath, an id that looks generated,
        // a css matching three elements, a name, a label matching nothing, and a testId.
        var target = new ElementTarget
        {
            Candidates =
            [
                new() { Engine = "both", Strategy = "xpath", Value = "/html/body/div[2]/input", MatchCount = 1 },
                new() { Engine = "selenium", Strategy = "id", Value = "ember1234", MatchCount = 1 },
                new() { Engine = "both", Strategy = "css", Value = ".field", MatchCount = 3 },
                new() { Engine = "selenium", Strategy = "name", Value = "email", MatchCount = 1 },
                new() { Engine = "playwright", Strategy = "label", Value = "E-mail", MatchCount = 0 },
                new() { Engine = "playwright", Strategy = "testId", Value = "email", MatchCount = 1 },
            ],
        };
        // The non-unique css is pre-selected for Selenium. This checks that Apply keeps an
        // existing choice instead of replacing it with the top-ranked candidate.
        var kept = target.SelectedSelenium = target.Candidates[2];

        LocatorRanker.Apply(target);

        // Expected order: the unique stable locators first, then the css with three matches, then
        // the generated id and the positional xpath. The label matching zero elements comes last.
        Assert.Equal(["testId", "name", "css", "id", "xpath", "label"], target.Candidates.Select(c => c.Strategy));
        Assert.Same(kept, target.SelectedSelenium);
        // Playwright had no selection, so Apply fills it with the best candidate, the testId.
        Assert.Equal("testId", target.SelectedPlaywright!.Strategy);
        var generated = target.Candidates.Single(c => c.Strategy == "id");
        Assert.True(LocatorRanker.IsFragile(generated));
        Assert.Contains(generated.Reasons, r => r.Contains("looks generated"));
        Assert.Contains(target.Candidates.Single(c => c.Strategy == "xpath").Reasons, r => r.Contains("position-dependent"));
        Assert.Equal(0, target.Candidates.Single(c => c.Strategy == "label").Score);
        Assert.False(LocatorRanker.IsFragile(target.Candidates[0]));
        // AssessStability also works on raw strings: a hyphenated word-like value counts as
        // stable, a random-looking one does not.
        Assert.Equal((true, false), (LocatorRanker.AssessStability("checkout-email").Stable, LocatorRanker.AssessStability("x7f3k9qz").Stable));
    }

    [Fact]
    public void Targets_captured_from_the_same_element_are_the_same()
    {
        ElementTarget Email(string xpath) => Target("login.email", "input", ("both", "css", "#email"), ("both", "xpath", xpath));
        // Both captures share the stable css #email, so they count as the same element even though
        // their xpaths differ.
        Assert.True(ElementIdentity.Same(Email("/html/body/input[1]"), Email("/html/body/div/input[1]")));
        Assert.False(ElementIdentity.Same(Email("/html/body/input[1]"), Target("login.name", "input", ("both", "css", "#name"))));
        // Without any stable locator the whole candidate set decides.
        Assert.False(ElementIdentity.Same(Target("a", "div", ("both", "xpath", "/html/body/div[1]")), Target("a", "div", ("both", "xpath", "/html/body/div[2]"))));
    }

    [Fact]
    public void Sensitive_data_is_classified_from_type_hints_and_value()
    {
        // Classify takes the input type, hint text and value, and any of them can make a field
        // Secret: a password type, a one-time-code or card-number hint, or a value shaped like a
        // card number.
        Assert.Equal(Sensitivity.Secret, SensitiveDataClassifier.Classify("password", "", null));
        Assert.Equal(Sensitivity.Secret, SensitiveDataClassifier.Classify("text", "code one-time-code Code", null));
        Assert.Equal(Sensitivity.Secret, SensitiveDataClassifier.Classify("text", "cardnumber", null));
        Assert.Equal(Sensitivity.Secret, SensitiveDataClassifier.Classify("text", "reference", "4111 1111 1111 1111"));
        // An email type gives Pii. The plain text field below, with an ordinary hint and value,
        // stays None.
        Assert.Equal(Sensitivity.Pii, SensitiveDataClassifier.Classify("email", "login", "ada@example.com"));
        Assert.Equal(Sensitivity.None, SensitiveDataClassifier.Classify("text", "promo code", "SPRING"));
        // The camelCase parameter name becomes an upper snake environment variable behind "env:".
        Assert.Equal("env:USER_PASSWORD", SensitiveDataClassifier.SecretRefFor("userPassword"));
    }

    [Fact]
    public void Sanitizing_confines_paths_and_makes_valid_names_literals_and_comments()
    {
        var root = Path.Combine(Path.GetTempPath(), "out");
        // Relative paths are joined under root. A path that climbs out with ".." or is absolute
        // throws ArgumentException.
        Assert.Equal(Path.Combine(root, "generated", "a.cs"), Sanitizer.EnsureWithin(root, "generated/a.cs"));
        Assert.Throws<ArgumentException>(() => Sanitizer.EnsureWithin(root, "../out2/a.cs"));
        Assert.Throws<ArgumentException>(() => Sanitizer.EnsureWithin(root, "/etc/passwd"));
        // Dots and dashes survive, a slash becomes an underscore, and ".." falls back to the
        // second argument.
        Assert.Equal(("app-1.0.apk", "a_b", "project"), (Sanitizer.ToSafeFileName("app-1.0.apk", "x"), Sanitizer.ToSafeFileName("a/b", "x"), Sanitizer.ToSafeFileName("..", "project")));
        Assert.Equal("MyShop.Web", Sanitizer.ToNamespace("my shop.web"));
        // Words are joined in PascalCase, a leading digit gets an underscore prefix, and input
        // with no usable characters yields the fallback.
        Assert.Equal(("EmailAddress", "_2ndLine", "Element"), (Sanitizer.ToPascalIdentifier("email address", "E"), Sanitizer.ToPascalIdentifier("2nd line", "E"), Sanitizer.ToPascalIdentifier("!!", "Element")));
        Assert.Equal(("promoCode", "urlPath"), (Sanitizer.ToCamelIdentifier("promoCode", "v"), Sanitizer.ToCamelIdentifier("URL path", "v")));
        // Null becomes the keyword null. Quotes and the newline are escaped inside a quoted
        // literal.
        Assert.Equal(("null", "\"say \\\"hi\\\"\\n\""), (Sanitizer.CSharpLiteral(null), Sanitizer.CSharpLiteral("say \"hi\"\n")));
        Assert.Equal("a &lt;b&gt; c", Sanitizer.CommentText("a <b>\nc"));
    }

    [Fact]
    public void Csv_round_trips_neutralises_formulas_and_reports_a_broken_quote()
    {
        // The row covers a comma, an embedded quote, a newline, a leading "=", a cell already
        // starting with an apostrophe, and surrounding spaces.
        string[] row = ["a,b", "say \"hi\"", "two\nlines", "=SUM(A1)", "'=x", " padded "];
        var text = CsvCodec.Write([["h1", "h2", "h3", "h4", "h5", "h6"], row]);
        Assert.Contains("'=SUM(A1)", text);
        // The written text neutralises the formula with an apostrophe. Reading it back still
        // returns every cell, including "'=x", exactly as given.
        Assert.Equal(row, CsvCodec.Read(text)[1]);
        // The quote opened on row 2 never closes, and the error names that row.
        var broken = Assert.Throws<FormatException>(() => CsvCodec.Read("a,b\n1,\"open\n2,3\n"));
        Assert.Equal("CSV ends inside a quoted field on row 2.", broken.Message);
        // Records checks the header for the named columns and reports the first missing one.
        Assert.StartsWith("Missing required column 'value'", Assert.Throws<FormatException>(() => CsvCodec.Records("parameter\nx\n", "test-data.csv", "parameter", "value")).Message);
    }

    [Fact]
    public void The_shared_data_package_keeps_secret_values_out_and_lists_locators_per_engine()
    {
        var project = OrderProject("http://127.0.0.1:1");
        var workflow = project.Workflows[0];
        // The first Fill is marked secret and placed in a popup inside a frame. The test value for
        // its parameter is then given a value that must not leak.
        workflow.Steps[1].Parameter = new() { Name = "name", Sensitivity = Sensitivity.Secret, DataType = "secret" };
        workflow.Steps[1].Context = new() { PageAlias = "popup1", FrameChain = ["iframe#shop"] };
        workflow.TestCases[0].Values[0].Value = "TopSecret!";

        // Both files are parsed back with their published column lists, so their headers are
        // checked too.
        var data = CsvCodec.Records(SharedDataFiles.BuildTestDataCsv(workflow), "test-data.csv", SharedDataFiles.TestDataColumns);
        var locators = CsvCodec.Records(SharedDataFiles.BuildLocatorCsv(workflow), "element-locators.csv", SharedDataFiles.LocatorColumns);

        Assert.DoesNotContain("TopSecret", SharedDataFiles.BuildTestDataCsv(workflow));
        var secret = data.First(r => r.Cells["parameter"] == "name").Cells;
        // The secret row keeps an empty value, its data type, and an environment reference derived
        // from the parameter name.
        Assert.Equal(("", "secret", "env:NAME"), (secret["value"], secret["data_type"], secret["secret_ref"]));
        Assert.Equal("expected_result", data.First(r => r.Cells["parameter"] == "expectedMsg").Cells["data_type"]);
        var name = locators.Single(r => r.Cells["element_key"] == "order.name" && r.Cells["engine"] == "playwright").Cells;
        // The Playwright row for the name field holds its css primary, its label fallback, and the
        // frame chain and window taken from the step context.
        Assert.Equal(("css=#name", "label=Name", "iframe#shop", "popup1"), (name["primary"], name["fallback"], name["frame_chain"], name["window"]));
        Assert.Contains("\"startPath\": \"/order\"", SharedDataFiles.BuildEnvironmentsJson(project));
        var secrets = SharedDataFiles.BuildSecretsReference(workflow);
        Assert.Contains("\"environmentVariable\": \"NAME\"", secrets);
        Assert.DoesNotContain("TopSecret", secrets);
    }

    [Fact]
    public void Library_languages_get_valid_literals_comments_and_names()
    {
        // Each language quotes in its own style: Java with double quotes, JavaScript with single
        // quotes, and Python writes the control character as \x01.
        Assert.Equal(("\"a\\\"b\\n\"", "'it\\'s'", "\"tab\\t\\x01\""), (LanguageSupport.Java("a\"b\n"), LanguageSupport.Js("it's"), LanguageSupport.Python("tab\t\u0001")));
        Assert.Equal("a *\\/ b &lt;c&gt;", LanguageSupport.Comment("a */ b\n<c>"));
        Assert.Equal("say \\\"\\\"\\\"", LanguageSupport.PlainComment("say \"\"\""));
        // Reserved words such as Class and Default get a trailing underscore after case
        // conversion.
        Assert.Equal(("order_page", "FULL_NAME", "orderPage", "class_", "default_"), (LanguageSupport.Snake("OrderPage"), LanguageSupport.UpperSnake("FullName"), LanguageSupport.Camel("OrderPage"), LanguageSupport.Snake("Class"), LanguageSupport.Camel("Default")));
        // Package segments are lower-cased with non-alphanumerics removed. A leading digit is
        // prefixed with "s".
        Assert.Equal(("myshop", "s24shop"), (LanguageSupport.PackageSegment("My Shop!"), LanguageSupport.PackageSegment("24 Shop")));
    }

    [Fact]
    public void Secrets_resolve_from_the_environment_and_writes_are_refused_off_windows()
    {
        Environment.SetEnvironmentVariable("ALRIMEX_TEST_SECRET_SET", "s3cret");
        // Resolve returns the value together with a description of where it came from, and (null,
        // null) when the variable is unset.
        Assert.Equal(("s3cret", "environment variable ALRIMEX_TEST_SECRET_SET"), SecretStore.Resolve("ALRIMEX_TEST_SECRET_SET"));
        Assert.Equal((null, null), SecretStore.Resolve("ALRIMEX_TEST_SECRET_UNSET"));
        // Writing a secret is refused off Windows. The message suggests a shell export instead.
        if (!OperatingSystem.IsWindows())
            Assert.Contains("export API_KEY='<value>'", Assert.Throws<PlatformNotSupportedException>(() => SecretStore.Write("API_KEY", "v")).Message);
    }
}
