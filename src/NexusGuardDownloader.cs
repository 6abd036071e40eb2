/*
 * Makes sure a fixed set of five NexusGuard files exists in a folder and fetches only the missing
 * ones from a raw-file base URL. Only presence is checked, not content. DownloadNexusGuard sends
 * each missing file through DownloadFile, which reports failure by setting the shared
 * LastDownloadResult.ErrorMessage. The caller then deletes that file and stops, and Success
 * becomes true only after every missing file has arrived.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using System.Collections;

public static class NexusGuardDownloader
{
    public class DownloadResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Recreated on each call to DownloadNexusGuard; callers read Success after the coroutine
    /// finishes.
    /// </summary>
    public static DownloadResult LastDownloadResult { get; private set; }
    private static readonly string nexusGuardBaseUrl = "https://git.patchserver.example/team/NexusGuard/raw/main/";

    public static IEnumerator DownloadNexusGuard(
        string nexusGuardPath, 
        Slider progressBar, 
        TMP_Text fileNameText, 
        TMP_Text progressPercentText, 
        TMP_Text speedText)
    {
        LastDownloadResult = new DownloadResult { Success = false, ErrorMessage = null };
        fileNameText.text = "Verificando NexusGuard...";

        // Each name serves both as the local file name and, escaped, as the path appended to the
        // base URL.
        List<string> nexusGuardFiles = new List<string>
        {
            "NexusGuard.exe",
            "Newtonsoft.Json.dll",
            "Newtonsoft.Json.xml",
            "NexusGuard.exe.config",
            "NexusGuard.pdb"
        };
        List<string> missingFiles = new List<string>();

        foreach (string file in nexusGuardFiles)
        {
            string filePath = Path.Combine(nexusGuardPath, file);
            // Any existing file counts as present whatever its content, so a file already on disk
            // is not downloaded again.
            if (!File.Exists(filePath))
                missingFiles.Add(file);
        }

        if (missingFiles.Count == 0)
        {
            LastDownloadResult.Success = true;
            fileNameText.text = "NexusGuard já está atualizado.";
            progressPercentText.text = "100%";
            yield break;
        }

        int totalFiles = missingFiles.Count;
        int processedFiles = 0;

        foreach (string file in missingFiles)
        {
            string fileUrl = nexusGuardBaseUrl + Uri.EscapeDataString(file);
            string destinationPath = Path.Combine(nexusGuardPath, file);
            string directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            yield return DownloadFile(fileUrl, destinationPath, file, progressBar, fileNameText, progressPercentText, speedText);
            // DownloadFile only ever sets ErrorMessage, so a non-null message is the sole failure
            // signal here.
            if (LastDownloadResult.ErrorMessage != null)
            {
                // Removes the failed output so the next run sees the file as missing and fetches
                // it again.
                File.Delete(destinationPath);
                yield break;
            }
            processedFiles++;
            // Example: with 4 missing files, the bar is set to 0.25, 0.5, 0.75 and 1.0 as each one
            // finishes, overwriting the per-file value from DownloadFile.
            progressBar.value = (float)processedFiles / totalFiles;
        }

        LastDownloadResult.Success = true;
        fileNameText.text = "NexusGuard baixado com sucesso!";
        progressPercentText.text = "100%";
        if (speedText != null) speedText.text = "";
    }

    /// <summary>
    /// Single attempt with no retry. Failure is reported only through
    /// LastDownloadResult.ErrorMessage, and success leaves it untouched.
    /// </summary>
    private static IEnumerator DownloadFile(
        string url, 
        string outputPath, 
        string fileName, 
        Slider progressBar, 
        TMP_Text fileNameText, 
        TMP_Text progressPercentText, 
        TMP_Text speedText)
    {
        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.downloadHandler = new DownloadHandlerFile(outputPath);
            UnityWebRequestAsyncOperation operation = request.SendWebRequest();
            float lastBytes = 0;
            float lastTime = Time.time;

            while (!operation.isDone)
            {
                // Fraction from 0 to 1 for this file alone, so the bar restarts for each file
                // while it downloads.
                float progress = request.downloadProgress;
                progressBar.value = progress;
                fileNameText.text = $"Baixando {fileName}";
                progressPercentText.text = $"{(progress * 100f):F1}%";

                float currentBytes = request.downloadedBytes;
                float deltaBytes = currentBytes - lastBytes;
                float deltaTime = Time.time - lastTime;
                if (deltaTime > 0.2f)
                {
                    float speed = deltaBytes / deltaTime;
                    if (speedText != null)
                        speedText.text = $"{speed / (1024f * 1024f):F2} MB/s";
                    lastBytes = currentBytes;
                    lastTime = Time.time;
                }
                yield return null;
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"Erro ao baixar {url}: {request.error}");
                fileNameText.text = $"Erro ao baixar {fileName}";
                LastDownloadResult.ErrorMessage = request.error;
                yield break;
            }
        }
    }
}
