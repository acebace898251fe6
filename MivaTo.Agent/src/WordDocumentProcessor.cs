using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace MivaTo.Agent;

/// <summary>
/// Edits Word packages (.docx, .xdtpx) in place.
/// </summary>
public static class WordDocumentProcessor
{
    /// <summary>
    /// Adds the document variable to the file's settings part, or replaces its value when it exists.
    /// </summary>
    public static void SetDocumentVariable(string filePath, string name, string value)
    {
        using WordprocessingDocument document = WordprocessingDocument.Open(filePath, isEditable: true);
        MainDocumentPart mainPart = document.MainDocumentPart;
        DocumentSettingsPart settingsPart = mainPart.DocumentSettingsPart ?? mainPart.AddNewPart<DocumentSettingsPart>();
        Settings settings = settingsPart.Settings ??= new Settings();

        DocumentVariables variables = settings.GetFirstChild<DocumentVariables>();
        if (variables == null)
        {
            variables = new DocumentVariables();
            settings.AddChild(variables);
        }

        DocumentVariable variable = variables.Elements<DocumentVariable>().FirstOrDefault(v => v.Name == name);
        if (variable == null)
            variables.AppendChild(new DocumentVariable { Name = name, Val = value });
        else
            variable.Val = value;

        settings.Save();
    }
}
