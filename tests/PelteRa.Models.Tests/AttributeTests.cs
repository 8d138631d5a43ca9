/*
 * Exercises attribute definitions on one item type of a structured document: planning and applying
 * datatype changes, selection choices, auto-numbered ids, limit checks, persistence through save
 * and reload, and computed expressions. The constructor builds a project in a fresh temp
 * directory, creates a structured document in it and registers an item type "Req", so each test
 * starts from a type with no attributes. Tests reach the model only through the helpers Add, Row,
 * Rows and Value, and Convert follows the order a datatype change needs: plan, build the new
 * definition, swap it in, then fill the rows.
 */
using System.Globalization;
using System.Xml.Linq;
using PelteRa.Models.Common.Attributes.Computed;
using PelteRa.Models.Common.Attributes.Datatypes;
using PelteRa.Models.Common.Attributes.Definitions;
using PelteRa.Models.Common.Attributes.Values;
using PelteRa.Models.Common.RichText;
using PelteRa.Models.Components.StructuredDocuments;
using PelteRa.Models.Components.StructuredDocuments.Items;
using PelteRa.Models.Issues;
using PelteRa.Models.Projects;
using PelteRa.Models.Services.Projects;
using Utilities.DotNet.Services;

namespace PelteRa.Models.Tests;

/// <summary>
/// Attribute definitions of a structured document: datatype changes, choices, auto ids and value rules.
/// </summary>
public sealed class AttributeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own newly created temp
    /// subdirectory and project.
    /// </summary>
    private readonly string m_dir = Directory.CreateTempSubdirectory("peltera-attr-").FullName;
    private readonly IProject m_project;
    private readonly IStructuredDocument m_document;
    private readonly IStructuredDocumentItemType m_type;

    public AttributeTests()
    {
        // By its use in this document, true creates the project file at the path; the reload test
        // passes false to open the existing one at the same path.
        m_project = ServiceProvider.GetGlobalService<IProjectManager>().NewProject(Path.Combine(m_dir, "P" + IProject.FILE_EXTENSION), true)!;
        // The file's Document is cast to the structured document kind its file type names.
        m_document = (IStructuredDocument)m_project.CreateFile("Doc", IFile.EFileType.StructuredDocument).Document!;
        // The item type is created and then added in two steps, the same create-then-add pattern
        // Add and Row use for definitions and rows.
        m_type = m_document.Configuration.CreateItemType("Req");
        m_document.Configuration.AddItemType(m_type);
    }

    public void Dispose()
    {
        // The project is disposed first, so it is closed before the directory holding its files is
        // deleted.
        m_project.Dispose();
        Directory.Delete(m_dir, true);
    }

    // An attribute is added, its datatype changed with the verdict announced first, choices
    // added to a selection, and ids numbered automatically on new rows.
    [Fact]
    public void AttributeIsAddedConvertedGivenChoicesAndAutoNumbered()
    {
        IAttributeDefinition size = Add("Size", EAttributeDataType.Real);
        IAttributeDefinition state = Add("State", EAttributeDataType.PlainText);
        // Two rows are made in this order: Size 2.4 with State "Open", then Size 3.0 with State
        // "Closed"; Rows() returns them in document order.
        foreach ((double number, string text) in new[] { (2.4, "Open"), (3.0, "Closed") })
        {
            IStructuredDocumentItem row = Row();
            Value<IRealAttributeValue>(row, "Size").Value = number;
            Value<IPlainTextAttributeValue>(row, "State").Value = text;
        }

        // Real to integer drops the fraction of 2.4, so the plan must announce Lossy before
        // anything is changed; after conversion the rows hold 2 and 3.
        AttributeConversionPlan toInteger = AttributeTypeConverter.Plan(m_document, size, EAttributeDataType.Integer);
        Assert.Equal(EAttributeConversionVerdict.Lossy, toInteger.Verdict);
        // The converted values are read back under the same name, now as integer values.
        Convert(size, toInteger);
        Assert.Equal(new[] { 2, 3 }, Rows().Select(i => Value<IIntegerAttributeValue>(i, "Size").Value));

        // Each text can become a choice name, so no value is lost and the verdict is Clean.
        AttributeConversionPlan toSelection = AttributeTypeConverter.Plan(m_document, state, EAttributeDataType.Selection);
        Assert.Equal(EAttributeConversionVerdict.Clean, toSelection.Verdict);
        var selection = (ISelectionAttributeDefinition)Convert(state, toSelection);
        // A choice is created and then added, like definitions and rows.
        selection.DatatypeConfig.AddChoice(selection.DatatypeConfig.CreateChoice("Rejected"));
        // The choices are expected in alphabetical order (Closed, Open, Rejected), while the rows
        // below keep their own order, Open then Closed, each with exactly one selected choice.
        Assert.Equal(new[] { "Closed", "Open", "Rejected" }, selection.DatatypeConfig.AvailableChoices.Select(c => c.Name));
        Assert.Equal(new[] { "Open", "Closed" }, Rows().Select(i => Value<ISelectionAttributeValue>(i, "State").Value.SelectedChoices.Single().Name));

        IAttributeDefinition id = Add("Id", EAttributeDataType.PlainText);
        // AutoId is set after two rows already exist; the two rows added next get REQ-01 and
        // REQ-02, the {##} group padding the running number to two digits.
        id.AutoId = new AutoIdConfiguration { Pattern = "REQ-{##}" };
        Assert.Equal(new[] { "REQ-01", "REQ-02" }, new[] { Row(), Row() }.Select(r => Value<IPlainTextAttributeValue>(r, "Id").Value));
    }

    // A value that cannot be converted is announced as reset; a computed target discards stored
    // values; an attribute holding no data converts cleanly.
    [Theory]
    [InlineData("12", EAttributeDataType.Integer, EAttributeConversionVerdict.Clean, 0)]
    [InlineData("twelve", EAttributeDataType.Integer, EAttributeConversionVerdict.Partial, 1)]
    [InlineData("maybe", EAttributeDataType.Boolean, EAttributeConversionVerdict.Partial, 1)]
    [InlineData("12", EAttributeDataType.Computed, EAttributeConversionVerdict.Blocked, 0)]
    [InlineData("", EAttributeDataType.Computed, EAttributeConversionVerdict.Clean, 0)]
    public void ConversionVerdictTellsWhatHappensToTheValues(string text, EAttributeDataType target, EAttributeConversionVerdict verdict, int failed)
    {
        // Each case holds one row whose Note is the given text. "12" parses as an integer, so
        // nothing fails; "twelve" and "maybe" do not parse as Integer or Boolean, giving one
        // failed value and Partial; any stored text blocks a move to Computed, while an empty text
        // counts as no data and passes Clean.
        IAttributeDefinition note = Add("Note", EAttributeDataType.PlainText);
        Value<IPlainTextAttributeValue>(Row(), "Note").Value = text;

        // Plan is given the document as well as the definition, so it can inspect the values held
        // by its rows.
        AttributeConversionPlan plan = AttributeTypeConverter.Plan(m_document, note, target);

        Assert.Equal(verdict, plan.Verdict);
        Assert.Equal(failed, plan.FailedValues);
        // Warnings are expected exactly when values are reset or the change is blocked; a Clean
        // plan carries none.
        Assert.Equal(verdict is EAttributeConversionVerdict.Partial or EAttributeConversionVerdict.Blocked, plan.Warnings.Count > 0);
    }

    // A rich text holding only an image is data: converting it to a computed attribute is blocked.
    [Fact]
    public void ImageOnlyRichTextCountsAsData()
    {
        // The rich text holds no characters at all, so the Blocked verdict shows that content is
        // judged by its blocks, not by text alone.
        IAttributeDefinition body = Add("Body", EAttributeDataType.RichText);
        var paragraph = new RichTextParagraph();
        // A 3-byte, 10 by 10 image; only its presence matters here.
        paragraph.Contents.Add(new RichTextImage(new byte[] { 1, 2, 3 }, 10, 10));
        var section = new RichTextSection();
        section.Blocks.Add(paragraph);
        Value<IRichTextAttributeValue>(Row(), "Body").Value = section;

        Assert.Equal(EAttributeConversionVerdict.Blocked, AttributeTypeConverter.Plan(m_document, body, EAttributeDataType.Computed).Verdict);
    }

    // Typed dates follow the user's culture: day first in en-GB; year-first text parses the same everywhere.
    [Fact]
    public void TypedDateFollowsTheUserCulture()
    {
        // CurrentCulture is changed for this thread and put back in finally, so later tests on the
        // same thread see the previous culture.
        CultureInfo previous = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            // In en-GB the typed 03/04/2025 reads day first, as 3 April 2025.
            Assert.True(DateTimeAttributeFormat.TryParse("03/04/2025", out DateTime typed));
            // The parsed value is converted with ToLocalTime before its date is taken, so the
            // typed day must come back as 3 April in local time.
            Assert.Equal(new DateTime(2025, 4, 3), typed.ToLocalTime().Date);
            // The year-first form gives 4 March whatever the culture's day-month order.
            Assert.True(DateTimeAttributeFormat.TryParse("2025-03-04", out DateTime iso));
            Assert.Equal(new DateTime(2025, 3, 4), iso.ToLocalTime().Date);
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    // Definitions keep their initial values, ranges and auto id settings through save and load.
    [Fact]
    public void DefinitionsComeBackAfterSaveAndReload()
    {
        // Three definitions carry settings of different kinds: a real with initial value 2.5 and
        // maximum 10, a text with a three-digit auto id scoped to the item type, and a selection
        // holding choice A with multi selection on.
        var real = (IRealAttributeDefinition)Add("Weight", EAttributeDataType.Real);
        real.InitialValue = 2.5;
        real.DatatypeConfig.MaxValue = 10;
        var text = (IPlainTextAttributeDefinition)Add("Code", EAttributeDataType.PlainText);
        text.AutoId = new AutoIdConfiguration { Pattern = "C{###}", Scope = EAutoIdScope.ItemType };
        var choice = (ISelectionAttributeDefinition)Add("Pick", EAttributeDataType.Selection);
        choice.DatatypeConfig.AddChoice(choice.DatatypeConfig.CreateChoice("A"));
        choice.SetMultiSelection(true);
        // Only the document is saved; its path is taken before the project is disposed, so the
        // same file can be found in the reopened project.
        m_document.Save();
        string path = ((IFile)m_document.File).FullPath;
        m_project.Dispose();

        using IProject reopened = ServiceProvider.GetGlobalService<IProjectManager>().NewProject(Path.Combine(m_dir, "P" + IProject.FILE_EXTENSION), false)!;
        var document = (IStructuredDocument)reopened.Items.OfType<IFile>().Single(f => f.FullPath == path).Document!;
        IStructuredDocumentItemType type = document.Configuration.GetItemType("Req");
        var reReal = (IRealAttributeDefinition)type.GetAttributeDefinition("Weight");
        // Initial value and maximum are compared as one tuple, (2.5, 10.0).
        Assert.Equal((2.5, 10.0), (reReal.InitialValue, reReal.MaxValue));
        AutoIdConfiguration autoId = type.GetAttributeDefinition("Code").AutoId!;
        Assert.Equal(("C{###}", EAutoIdScope.ItemType), (autoId.Pattern, autoId.Scope));
        var reChoice = (ISelectionAttributeDefinition)type.GetAttributeDefinition("Pick");
        Assert.True(reChoice.IsMultiSelection);
        Assert.Equal("A", reChoice.DatatypeConfig.AvailableChoices.Single().Name);
    }

    // Values outside the datatype's limits are flagged, and a change of the limits re-checks
    // the initial value and the values already held.
    [Fact]
    public void ChangedLimitsRecheckInitialAndHeldValues()
    {
        // Count has no limits yet; its initial value and the row's value are the defaults, and
        // lowering the minimum back to 0 at the end clears the warning, so that default lies
        // between 0 and 1.
        var count = (IIntegerAttributeDefinition)Add("Count", EAttributeDataType.Integer);
        var text = (IPlainTextAttributeDefinition)Add("Text", EAttributeDataType.PlainText);
        IStructuredDocumentItem row = Row();
        // Five characters, one more than the maximum length set below.
        Value<IPlainTextAttributeValue>(row, "Text").Value = "12345";

        // The limits are set after the values exist, so the warnings below can only come from
        // re-checking on the change.
        count.DatatypeConfig.MinValue = 1;
        text.DatatypeConfig.MaxLength = 4;

        // A breach is a Warning, and a null status means the value passes.
        Assert.Equal(EIssueSeverity.Warning, count.InitialValueValidationStatus?.Severity);
        Assert.Equal(EIssueSeverity.Warning, Value<IIntegerAttributeValue>(row, "Count").ValueValidationStatus?.Severity);
        Assert.Equal(EIssueSeverity.Warning, Value<IPlainTextAttributeValue>(row, "Text").ValueValidationStatus?.Severity);
        count.DatatypeConfig.MinValue = 0;
        Assert.Null(count.InitialValueValidationStatus);
    }

    // A selection refuses a second choice with the same id and keeps only the first choice when
    // multi selection is turned off.
    [Fact]
    public void SelectionRefusesDuplicateIdAndNarrowsToFirstChoice()
    {
        var pick = (ISelectionAttributeDefinition)Add("Pick", EAttributeDataType.Selection);
        ISelectionAttributeDatatypeConfig config = pick.DatatypeConfig;
        ISelectionChoice a = config.CreateChoice("A");
        config.AddChoice(a);
        ISelectionChoice b = config.CreateChoice("B");
        config.AddChoice(b);
        // Adding the same choice a second time throws ArgumentException, because a choice with its
        // id is already present.
        Assert.Throws<ArgumentException>(() => config.AddChoice(a));

        // Multi selection must be on to hold two choices; the value lists B before A.
        pick.SetMultiSelection(true);
        pick.InitialValue = pick.CreateValue(new[] { b, a });
        // Turning multi selection off keeps the first listed choice, B, not the first one added,
        // A.
        pick.SetMultiSelection(false);

        Assert.Equal(new[] { "B" }, pick.InitialValue.SelectedChoices.Select(c => c.Name));
    }

    // Auto id patterns: numbers are padded to the group width, matching ignores the width and
    // needs a number between the pattern's prefix and suffix.
    [Theory]
    [InlineData("ID-{###}", 7, "ID-007", "ID-0012", 12)]
    [InlineData("{#}/x", 1234, "1234/x", "5/x", 5)]
    [InlineData("ID-{###}", 1, "ID-001", "ID-", -1)]
    [InlineData("ID-{###}", 1, "ID-001", "ID-abc", -1)]
    [InlineData("ID-{###}", 1, "ID-001", "ID--3", -1)]
    public void AutoIdPatternFormatsAndMatches(string pattern, int number, string formatted, string candidate, int matched)
    {
        // ID-{###} formats 7 as ID-007, and {#} keeps all four digits of 1234; ID-0012 still
        // matches as 12 despite its extra digit. ID- has no number, ID-abc no digits and ID--3 a
        // sign, so none of them matches; -1 marks a case that must not match.
        var autoId = new AutoIdConfiguration { Pattern = pattern };

        Assert.Equal(formatted, autoId.Format(number));
        // found is checked only when a match is expected.
        Assert.Equal(matched >= 0, autoId.TryMatch(candidate, out int found));
        if (matched >= 0)
            Assert.Equal(matched, found);
    }

    /// <summary>
    /// A valid pattern has exactly one brace group made only of hashes; an empty group, another
    /// character in the group, two groups or reversed braces are all refused.
    /// </summary>
    [Theory]
    [InlineData("ID-{###}", true)]
    [InlineData("ID-{}", false)]
    [InlineData("ID-{#x#}", false)]
    [InlineData("{#}-{#}", false)]
    [InlineData("}#{", false)]
    public void AutoIdPatternNeedsOneGroupOfHashes(string pattern, bool valid)
    {
        Assert.Equal(valid, AutoIdConfiguration.IsValidPattern(pattern));
        // Record.Exception returns null when nothing is thrown, so loading from XML must throw for
        // exactly the patterns IsValidPattern refuses.
        Assert.Equal(valid, Record.Exception(() => new AutoIdConfiguration(XElement.Parse($"<AutoId pattern='{pattern}'/>"))) is null);
    }

    // Computed expressions keep operator precedence and left associativity, and report division
    // by zero, unknown references and cycles instead of a number.
    [Theory]
    [InlineData("2 + 3 * 4", 14.0, EComputedErrorKind.None)]
    [InlineData("8 - 3 - 2", 3.0, EComputedErrorKind.None)]
    [InlineData("([Length] + 7) / [Count]", 4.5, EComputedErrorKind.None)]
    [InlineData("-[Length] * 2", -4.0, EComputedErrorKind.None)]
    [InlineData("[Length] / ([Count] - 2)", 0.0, EComputedErrorKind.DivisionByZero)]
    [InlineData("[Width] + 1", 0.0, EComputedErrorKind.UnknownReference)]
    [InlineData("[Self] + 1", 0.0, EComputedErrorKind.Cycle)]
    [InlineData("2 +", 0.0, EComputedErrorKind.ParseError)]
    public void ComputedExpressionEvaluates(string expression, double value, EComputedErrorKind error)
    {
        // Evaluate gets the expression, the name of the attribute being computed and a lookup for
        // references. With Length and Count both 2: 2+3*4 = 14 keeps precedence, 8-3-2 = 3 is left
        // associative, (2+7)/2 = 4.5, -2*2 = -4, and 2/(2-2) divides by zero; Width is unknown,
        // [Self] refers back to itself, and "2 +" does not parse.
        ComputedExpressionResult result = ComputedAttributeEvaluator.Evaluate(expression, "Self", new Source());

        Assert.Equal(error, result.ErrorKind);
        // A result carrying an error is expected to have value 0; the comparison uses 9 decimal
        // places.
        Assert.Equal(value, result.Value, 9);
    }

    /// <summary>
    /// Reference lookup: Length and Count are numeric 2, Self is computed from an expression that
    /// names itself, and any other name gives null, which the evaluator reports as an unknown
    /// reference.
    /// </summary>
    private sealed class Source : IComputedValueSource
    {
        public ComputedAttributeInfo? Find(string name) => name switch
        {
            "Length" => ComputedAttributeInfo.Numeric(2),
            "Count" => ComputedAttributeInfo.Numeric(2),
            "Self" => ComputedAttributeInfo.Computed("[Self] + 1"),
            _ => null,
        };
    }

    /// <summary>
    /// Every test adds its definitions through here, before it reads values from rows made
    /// afterwards.
    /// </summary>
    private IAttributeDefinition Add(string name, EAttributeDataType type)
    {
        IAttributeDefinition definition = m_type.CreateAttributeDefinition(name, type);
        m_type.AddAttributeDefinition(definition);
        return definition;
    }

    /// <summary>
    /// Creates a row of the test's item type and appends it to the document.
    /// </summary>
    private IStructuredDocumentItem Row()
    {
        IStructuredDocumentItem item = m_document.CreateItem(m_type);
        m_document.AddItem(item);
        return item;
    }

    /// <summary>
    /// Rows of the test's item type, in document order.
    /// </summary>
    private IEnumerable<IStructuredDocumentItem> Rows() => m_document.Items.Where(i => i.Type == m_type);

    // Replaces the definition the way the program's change-type action does.
    private IAttributeDefinition Convert(IAttributeDefinition old, AttributeConversionPlan plan)
    {
        // The new definition is built from the old one and the plan before the old one is removed;
        // FillValues runs last, once the converted definition is on the type, to write the
        // converted values into the rows.
        IAttributeDefinition converted = AttributeTypeConverter.CreateConvertedDefinition(m_type, old, plan);
        m_type.RemoveAttributeDefinition(old);
        m_type.AddAttributeDefinition(converted);
        AttributeTypeConverter.FillValues(m_document, converted, plan);
        return converted;
    }

    /// <summary>
    /// Single throws when no value or more than one value of type T has the name, so a datatype
    /// that does not match what the test expects makes the test fail here.
    /// </summary>
    private static T Value<T>(IStructuredDocumentItem item, string name) where T : IAttributeValue =>
        item.AttributeValues.OfType<T>().Single(v => v.Name == name);
}
