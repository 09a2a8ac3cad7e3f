/*
 * Plain data classes for a curriculum package of physics lessons and for the settings used to sync
 * and cache it. Every property has a default, so a new instance is usable before anything is
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bastion.Core.Education;

/// <summary>
/// Curriculum data model representing a collection of physics lessons and sim knowledge.
/// </summary>
public class CurriculumPackage
{
    public string Version { get; set; } = "2026.09.10";
    public string RepositoryUrl { get; set; } = "https://curriculum.example/main/curriculum.json";
    /// <summary>
    /// Defaults to the UTC time the instance is created, so a package built without loaded data
    /// reads as just updated.
    /// </summary>
    public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;
    public List<string> SourceAttributions { get; set; } = new()
    {
        "Tony R. Kuphaldt: Lessons In Electric Circuits (Design Science License)",
        "OpenStax University Physics Vol 2 (Creative Commons CC BY 4.0)",
        "HyperPhysics (Georgia State University)",
        "MIT OpenCourseWare (6.002 Circuits and Electronics)"
    };
    public List<PhysicsLesson> Lessons { get; set; } = new();
}

/// <summary>
/// Configuration parameters for the curriculum synchronization.
/// </summary>
public class CurriculumConfig
{
    /// <summary>
    /// Nullable and left null by default, so a fresh config has no sync time recorded.
    /// </summary>
    public DateTime? LastSyncUtc { get; set; }
    public string RepositoryUrl { get; set; } = "https://curriculum.example/main/curriculum.json";
    public bool AutoSyncOnStartup { get; set; } = true;
    /// <summary>
    /// A relative path, so the file it points to depends on the process working directory.
    /// </summary>
    public string CachePath { get; set; } = "education/curriculum_cache.json";
}
