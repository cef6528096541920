/*
 * Gives each test its own data folder under the temp path and a freshly booted host on an empty
 * scene. Tests run one at a time because the folder is shared through a process-wide environment
 * variable.
 */
using System;
using System.IO;
using StandIn;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A fresh empty scene and a temporary data folder for each test.</summary>
public abstract class TestWorld : IDisposable
{
    protected readonly string DataFolder;

    protected TestWorld()
    {
        DataFolder = Path.Combine(Path.GetTempPath(), "flat-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataFolder);
        Environment.SetEnvironmentVariable("STANDIN_DATA", DataFolder);
        UnityEngine.PlayerPrefs.Reload();
        MorningSave.Reload();
        SceneManager.Register("Empty", () => { });
        Host.Boot(typeof(GameManager).Assembly);
        Host.Load("Empty");
    }

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("STANDIN_DATA", null);
        // A folder still locked is left behind rather than failing the test.
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }
}
