namespace Bastion.Tests.RiscV;

/// <summary>The code editor's default templates, read from the App's source so the tests follow them.</summary>
internal static class EditorTemplates
{
    /// <param name="condition">The language test in front of the template, e.g. "IsMicroPython".</param>
    public static string Read(string condition)
    {
        const string file = "001_BastionApp/src/ViewModels/CodeEditorViewModel.cs";
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, file))) dir = dir.Parent;
        if (dir == null) throw new FileNotFoundException(file);
        string code = File.ReadAllText(Path.Combine(dir.FullName, file));
        var m = System.Text.RegularExpressions.Regex.Match(code, $@"if \({condition}\)\s*\{{\s*SourceCode = @""(.*?)"";",
            System.Text.RegularExpressions.RegexOptions.Singleline);
        if (!m.Success) throw new InvalidOperationException($"no template after {condition}");
        return m.Groups[1].Value.Replace("\"\"", "\"");
    }
}
