/*
 * Starts external executables and reports each outcome on a TMP_Text status label.
 * FindAndSetExecutable locates VirtualShowRoom.exe under the install tree, enables the play button
 * and passes a result to a callback. ExecuteGame then starts that path and quits the launcher.
 * ExecuteNexusGuard separately starts NexusGuard.exe and returns whether it launched.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using TMPro;
using System.Collections;

public static class GameExecutor
{
    public class FindExecutableResult
    {
        public bool Success { get; set; }
        public string ExePath { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Returns false both for a missing file and for a throwing Process.Start, which lets callers
    /// stop their flow in either case.
    /// </summary>
    public static bool ExecuteNexusGuard(string nexusGuardPath, TMP_Text progressText)
    {
        string nexusGuardExe = Path.Combine(nexusGuardPath, "NexusGuard.exe");
        if (!File.Exists(nexusGuardExe))
        {
            progressText.text = "Erro: NexusGuard.exe não encontrado.";
            Debug.LogError("NexusGuard.exe não encontrado.");
            return false;
        }

        try
        {
            System.Diagnostics.Process.Start(nexusGuardExe);
            progressText.text = "NexusGuard executado com sucesso.";
            return true;
        }
        catch (System.Exception e)
        {
            progressText.text = "Erro ao executar NexusGuard: " + e.Message;
            Debug.LogError($"Erro ao executar NexusGuard: {e}");
            return false;
        }
    }

    /// <summary>
    /// The search runs before the first yield, so onComplete fires in the same frame the coroutine
    /// is started.
    /// </summary>
    public static IEnumerator FindAndSetExecutable(string installPath, TMP_Text progressText, Button playButton, System.Action<FindExecutableResult> onComplete)
    {
        var result = new FindExecutableResult { Success = false };
        progressText.text = "Localizando executável da Aplicação...";
        // Searches every subfolder; when there are several matches, the first path returned is
        // used.
        string[] exeFiles = Directory.GetFiles(installPath, "VirtualShowRoom.exe", SearchOption.AllDirectories);
        if (exeFiles.Length > 0)
        {
            result.Success = true;
            result.ExePath = exeFiles[0];
            progressText.text = "VirtualShowRoom pronto para iniciar!";
            playButton.interactable = true;
        }
        else
        {
            result.ErrorMessage = "Nenhum executável encontrado.";
            progressText.text = "Erro: " + result.ErrorMessage;
        }
        onComplete?.Invoke(result);
        yield return null;
    }

    public static void ExecuteGame(string exePath, TMP_Text progressText)
    {
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
        {
            progressText.text = "Erro: Executável do aplicação não encontrado.";
            Debug.LogError("Executável do aplicação não encontrado.");
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(exePath);
            // Quit runs only if Start did not throw, so a failed launch leaves the launcher open
            // and showing the error.
            Application.Quit();
        }
        catch (System.Exception e)
        {
            progressText.text = "Erro ao executar o aplicação: " + e.Message;
            Debug.LogError($"Erro ao executar o aplicação: {e}");
        }
    }
}
