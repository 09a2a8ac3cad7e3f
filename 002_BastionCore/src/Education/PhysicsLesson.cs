namespace Bastion.Core.Education;

/// <summary>
/// One physics lesson: the law it teaches, its formulas and explanation, and the parts it
/// relates to. The study material (sections, worked example, mistakes, exercises, quiz and
/// example circuits) comes from embedded or synced lesson content and may be empty. The
/// read-only members below are the names the lessons window shows.
/// </summary>
public class PhysicsLesson
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string GoverningLaw { get; set; } = string.Empty;
    public List<string> KeyFormulas { get; set; } = new();
    public string Summary { get; set; } = string.Empty;
    public string DeepDive { get; set; } = string.Empty;
    public string EngineeringRuleOfThumb { get; set; } = string.Empty;
    public List<string> AssociatedComponentIds { get; set; } = new();
    public List<string> Keywords { get; set; } = new();
    public string SourceAttribution { get; set; } = string.Empty;
    public List<string> RelatedLessonIds { get; set; } = new();

    public string Level { get; set; } = string.Empty;
    public List<LessonSection> Sections { get; set; } = new();
    public string WorkedExample { get; set; } = string.Empty;
    public List<string> CommonMistakes { get; set; } = new();
    public List<string> TryInBastion { get; set; } = new();
    public List<QuizQuestion> Quiz { get; set; } = new();
    public List<string> Examples { get; set; } = new();

    public bool HasDetails => Sections.Count > 0;
    public bool HasExampleCircuits => Examples.Count > 0;
    public string CoreConcept => Sections.Count > 0 ? Sections[0].Body : Summary;
    public string Mechanics => Sections.Count > 1 ? Sections[1].Body : DeepDive;
    public List<string> MechanicsPoints => Sections.Skip(1).SelectMany(s => s.Points).ToList();
    public List<string> Equations => KeyFormulas;
    public List<string> TryItSteps => TryInBastion;
    public List<QuizQuestion> CheckQuestions => Quiz;
    public List<string> ExampleCircuits => Examples;
    public List<string> RelatedComponents => AssociatedComponentIds;
    public string SourceReference => SourceAttribution;
    public string RuleOfThumb => EngineeringRuleOfThumb;
}

/// <summary>A titled part of a lesson's text, with optional bullet points.</summary>
public class LessonSection
{
    public string Heading { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public List<string> Points { get; set; } = new();
}

/// <summary>A check question with its answer, shown after the lesson.</summary>
public class QuizQuestion
{
    public string Question { get; set; } = string.Empty;
    public string Answer { get; set; } = string.Empty;
}
