/*
 * Drives the launcher UI through its button listeners and checks which screen and tab objects are
 * active, plus the warning and dropdown texts. xUnit builds a new instance per test, so each test
 * gets its own Site, which clears the install folder and serves the update files, and its own
 * scene; Dispose shuts the Site down.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class ScreenTests : IDisposable
{
    readonly Site site = new Site();
    readonly LauncherScene scene = LauncherScene.Build();

    /// <summary>
    /// The condition never becomes true, so only the 0.05 limit ends this run.
    /// </summary>
    public ScreenTests() => Engine.RunUntil(() => false, 0.05f);

    public void Dispose() => site.Dispose();

    /// <summary>
    /// Maps each object to its own activeSelf flag, in argument order, so a whole set compares
    /// against one expected array.
    /// </summary>
    bool[] Shown(params GameObject[] objects) => objects.Select(o => o.activeSelf).ToArray();

    [Fact]
    public void ScreenButtonsSwitchScreensAndBackReturnsThroughTheHistory()
    {
        // Trace: start on screen 0; button 1 shows 1; button 0 shows 0; Back returns to 1, then to
        // 0; a third Back keeps screen 0.
        var telas = scene.routes.telas.ToArray();
        Assert.Equal(new[] { true, false }, Shown(telas));
        scene.screenButtons[1].onClick.Invoke();
        Assert.Equal(new[] { false, true }, Shown(telas));
        scene.screenButtons[0].onClick.Invoke();
        Assert.Equal(new[] { true, false }, Shown(telas));
        scene.routes.botaoVoltar.onClick.Invoke();
        Assert.Equal(new[] { false, true }, Shown(telas));
        scene.routes.botaoVoltar.onClick.Invoke();
        Assert.Equal(new[] { true, false }, Shown(telas));
        scene.routes.botaoVoltar.onClick.Invoke();
        Assert.Equal(new[] { true, false }, Shown(telas));
    }

    [Fact]
    public void BackAfterTheHistoryIsResetDoesNotReturnToAnEarlierScreen()
    {
        scene.screenButtons[1].onClick.Invoke();
        // Clearing the history after moving to screen 1 leaves Back no earlier entry, so screen 0
        // stays hidden.
        scene.routes.ResetarHistorico();
        scene.routes.botaoVoltar.onClick.Invoke();
        Assert.False(scene.routes.telas[0].activeSelf);
    }

    [Fact]
    public void EachTabButtonShowsItsCanvasAlone()
    {
        var canvases = scene.tabPairs.Select(pair => pair.canvas).ToArray();
        Assert.Equal(new[] { true, false }, Shown(canvases));
        scene.tabPairs[1].button.onClick.Invoke();
        Assert.Equal(new[] { false, true }, Shown(canvases));
        scene.tabPairs[0].button.onClick.Invoke();
        Assert.Equal(new[] { true, false }, Shown(canvases));
    }

    [Fact]
    public void ATabIndexOutOfRangeChangesNothingAndLogsAWarning()
    {
        var console = Console.Out;
        var output = new StringWriter();
        // The output is captured in a buffer and restored in finally, so a throw cannot leave
        // later tests writing into it.
        Console.SetOut(output);
        try
        {
            // Only indices 0 and 1 exist, so 2 is out of range.
            scene.tabs.ShowTab(2);
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Equal(new[] { true, false }, Shown(scene.tabPairs.Select(pair => pair.canvas).ToArray()));
        Assert.Contains("Warning: Índice de aba inválido: 2. Deve estar entre 0 e 1.", output.ToString());
    }

    [Fact]
    public void TheDropdownSampleShowsTheSelectedValuesOrAsksForASelection()
    {
        scene.dropdownButton.onClick.Invoke();
        Assert.Equal("Error: Please make a selection", scene.dropdownText.text);
        // Before any values are set the button gives the error text; afterwards it lists the
        // values joined by " - ".
        scene.dropdowns[0].value = 2;
        scene.dropdowns[1].value = 0;
        scene.dropdownButton.onClick.Invoke();
        Assert.Equal("Selected values:\n2 - 0", scene.dropdownText.text);
    }
}
