/*
 * Brings the installed pak files up to date with a remote JSON manifest. DownloadChangedFiles
 * fetches and parses the manifest and checks that each entry's main, ucas and utoc paths resolve
 * inside the install folder. It asks FileUtils.NeedsDownload about each file against its remote
 * hash and queues the whole group of three when any member differs. Each queued file then goes
 * through ProcessFileDownload, which builds the URL, calls DownloadFile with retries, and verifies
 * size and hash. Every step reports through the static LastUpdateResult, which callers read after
 * the coroutine ends.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using Newtonsoft.Json;
using TMPro;

public static class ManifestManager
{
    private static readonly string manifestUrl = "https://update.patchserver.example/manifest.json";
    /// <summary>
    /// filePathPrefix is stripped from manifest paths before they are appended to this base to form
    /// a download URL.
    /// </summary>
    private static readonly string packsBaseUrl = "https://update.patchserver.example/TVSR_CPlusPlus/Content/Paks/";
    private static readonly string filePathPrefix = "TVSR_CPlusPlus/Content/Paks/";

    /// <summary>
    /// Parsed by Newtonsoft.Json, so field names must match the JSON keys; a missing key leaves the
    /// field at its default, null for objects and 0 for sizes.
    /// </summary>
    [System.Serializable]
    public class Manifest
    {
        public bool update;
        public List<FileEntry> files;
    }

    /// <summary>
    /// One pak group: the main file plus its ucas and utoc companions. Each has a manifest-relative
    /// path with "/" separators, an expected byte size and an expected hash, and the three are
    /// downloaded and counted together.
    /// </summary>
    [System.Serializable]
    public class FileEntry
    {
        public string file;
        public long size;
        public string hash;
        /// <summary>
        /// Each entry must carry ucas and utoc objects, because DownloadChangedFiles reads their
        /// fields directly.
        /// </summary>
        public UcasEntry ucas;
        public UtocEntry utoc;
    }

    [System.Serializable]
    public class UcasEntry
    {
        public string file;
        public long size;
        public string hash;
    }

    [System.Serializable]
    public class UtocEntry
    {
        public string file;
        public long size;
        public string hash;
    }

    /// <summary>
    /// Outcome shared by the whole update; the helper coroutines also write Success to signal each
    /// step back to their caller.
    /// </summary>
    public class UpdateResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Replaced with a fresh failing result at the start of every run, so Success only turns true
    /// once a run completes.
    /// </summary>
    public static UpdateResult LastUpdateResult { get; private set; }

    public static IEnumerator DownloadChangedFiles(
        string installPath,
        Slider progressBar,
        TMP_Text fileNameText,
        TMP_Text progressPercentText,
        TMP_Text speedText)
    {
        // Starting as failure means every early yield break leaves Success false with the message
        // set just before it.
        LastUpdateResult = new UpdateResult { Success = false, ErrorMessage = null };
        fileNameText.text = "Verificando manifest remoto...";

        Debug.Log($"Baixando manifest remoto de: {manifestUrl}");
        string manifestContent;
        using (UnityWebRequest request = UnityWebRequest.Get(manifestUrl))
        {
            // Asks the server for an uncompressed body.
            request.SetRequestHeader("Accept-Encoding", "identity");
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                LastUpdateResult.ErrorMessage = $"Erro ao baixar manifest remoto: {request.error} (Código: {request.responseCode})";
                fileNameText.text = LastUpdateResult.ErrorMessage;
                Debug.LogError(LastUpdateResult.ErrorMessage);
                yield break;
            }
            manifestContent = request.downloadHandler.text;
            Debug.Log($"Manifest remoto baixado: {manifestContent.Length} bytes");
        }

        Manifest remoteManifest;
        try
        {
            remoteManifest = JsonConvert.DeserializeObject<Manifest>(manifestContent);
        }
        catch (Exception e)
        {
            LastUpdateResult.ErrorMessage = "Erro ao deserializar manifest remoto: " + e.Message;
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            yield break;
        }

        // An empty file list is treated as an error rather than as nothing to update.
        if (remoteManifest == null || remoteManifest.files == null || remoteManifest.files.Count == 0)
        {
            LastUpdateResult.ErrorMessage = "Manifest remoto inválido ou vazio.";
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            yield break;
        }

        Debug.Log($"Manifest remoto carregado com {remoteManifest.files.Count} arquivos.");

        Manifest localManifest = LoadLocalManifest(installPath);
        List<FileEntry> filesToDownload = new List<FileEntry>();
        long totalBytesToDownload = 0;

        foreach (var file in remoteManifest.files)
        {
            // Manifest paths use "/" and are converted to the platform separator before being
            // joined with installPath.
            string localFile = Path.Combine(installPath, file.file.Replace("/", Path.DirectorySeparatorChar.ToString()));
            string localUcas = Path.Combine(installPath, file.ucas.file.Replace("/", Path.DirectorySeparatorChar.ToString()));
            string localUtoc = Path.Combine(installPath, file.utoc.file.Replace("/", Path.DirectorySeparatorChar.ToString()));

            // This loop finishes before any download begins, so one bad path in any entry aborts
            // the whole update before anything is written.
            if (!IsInsideInstallPath(installPath, localFile) ||
                !IsInsideInstallPath(installPath, localUcas) ||
                !IsInsideInstallPath(installPath, localUtoc))
            {
                LastUpdateResult.ErrorMessage = $"Erro: Caminho inválido no manifest remoto para {file.file}";
                fileNameText.text = LastUpdateResult.ErrorMessage;
                Debug.LogError(LastUpdateResult.ErrorMessage);
                yield break;
            }

            // A group is queued if any of its three files is reported as needing a download, and
            // then all three are fetched again.
            bool needsDownload = FileUtils.NeedsDownload(localFile, file.hash) ||
                                FileUtils.NeedsDownload(localUcas, file.ucas.hash) ||
                                FileUtils.NeedsDownload(localUtoc, file.utoc.hash);

            Debug.Log($"Arquivo: {file.file}, Precisa baixar: {needsDownload}, Tamanho: {file.size}, Hash remoto: {file.hash}");
            Debug.Log($"UCAS: {file.ucas.file}, Tamanho: {file.ucas.size}, Hash remoto: {file.ucas.hash}");
            Debug.Log($"UTOC: {file.utoc.file}, Tamanho: {file.utoc.size}, Hash remoto: {file.utoc.hash}");

            if (needsDownload)
            {
                filesToDownload.Add(file);
                // Example: sizes 1000, 200 and 50 add 1250 to the total, which later scales the
                // progress bar.
                totalBytesToDownload += file.size + file.ucas.size + file.utoc.size;
            }
        }

        // Even with nothing changed, the remote manifest is saved, so manifest.json is created or
        // refreshed here too.
        if (filesToDownload.Count == 0)
        {
            fileNameText.text = "Todos os arquivos estão atualizados.";
            progressPercentText.text = "100%";
            yield return SaveLocalManifest(remoteManifest, installPath);
            LastUpdateResult.Success = true;
            yield break;
        }

        Debug.Log($"Baixando {filesToDownload.Count} grupos de arquivos ({totalBytesToDownload} bytes totais).");

        // Running count of bytes from finished files. It is passed into each download so the bar
        // shows overall progress rather than per-file progress.
        long downloadedBytes = 0;
        foreach (var fileEntry in filesToDownload)
        {
            // Each download reports through LastUpdateResult.Success. Checking it after every call
            // stops at the first failure and keeps that failure's message.
            yield return ProcessFileDownload(fileEntry.file, fileEntry.size, fileEntry.hash, installPath, progressBar, fileNameText, progressPercentText, speedText, downloadedBytes, totalBytesToDownload);
            if (!LastUpdateResult.Success)
                yield break;
            downloadedBytes += fileEntry.size;

            yield return ProcessFileDownload(fileEntry.ucas.file, fileEntry.ucas.size, fileEntry.ucas.hash, installPath, progressBar, fileNameText, progressPercentText, speedText, downloadedBytes, totalBytesToDownload);
            if (!LastUpdateResult.Success)
                yield break;
            downloadedBytes += fileEntry.ucas.size;

            yield return ProcessFileDownload(fileEntry.utoc.file, fileEntry.utoc.size, fileEntry.utoc.hash, installPath, progressBar, fileNameText, progressPercentText, speedText, downloadedBytes, totalBytesToDownload);
            if (!LastUpdateResult.Success)
                yield break;
            downloadedBytes += fileEntry.utoc.size;

            // Example: with groups of 1250 and 750 bytes (2000 total), the bar is set to 0.625
            // after the first group and 1.0 after the second.
            progressBar.value = (float)downloadedBytes / totalBytesToDownload;
        }

        // Written only after every queued file was verified. PatcherDownload uses the presence of
        // manifest.json to decide whether to fetch the full zip first.
        yield return SaveLocalManifest(remoteManifest, installPath);
        LastUpdateResult.Success = true;
        fileNameText.text = "Arquivos atualizados com sucesso!";
        progressPercentText.text = "100%";
        if (speedText != null) speedText.text = "";
    }

    /// <summary>
    /// Downloads one file into installPath. On exit, LastUpdateResult.Success tells the caller
    /// whether the file exists with the expected size and hash.
    /// </summary>
    private static IEnumerator ProcessFileDownload(string filePath, long expectedSize, string expectedHash, string installPath, Slider progressBar, TMP_Text fileNameText, TMP_Text progressPercentText, TMP_Text speedText, long currentDownloadedBytes, long totalBytesToDownload)
    {
        string localFilePath = Path.Combine(installPath, filePath.Replace("/", Path.DirectorySeparatorChar.ToString()));
        // Checks the actual write target on its own, separately from the earlier scan of the
        // manifest.
        if (!IsInsideInstallPath(installPath, localFilePath))
        {
            LastUpdateResult.ErrorMessage = $"Erro: Caminho inválido para {filePath}";
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            LastUpdateResult.Success = false;
            yield break;
        }
        string localFileDir = Path.GetDirectoryName(localFilePath);
        if (!string.IsNullOrEmpty(localFileDir) && !Directory.Exists(localFileDir))
        {
            Directory.CreateDirectory(localFileDir);
            Debug.Log($"Diretório criado: {localFileDir}");
        }

        // Example: "TVSR_CPlusPlus/Content/Paks/a b.pak" becomes "a%20b.pak". Uri.EscapeDataString
        // also turns "/" into %2F, so any deeper subfolders stay inside one escaped segment of the
        // URL.
        string relativeFilePath = filePath.StartsWith(filePathPrefix) ? filePath.Substring(filePathPrefix.Length) : filePath;
        string downloadUrl = packsBaseUrl + Uri.EscapeDataString(relativeFilePath);
        Debug.Log($"Baixando arquivo de: {downloadUrl} para {localFilePath}");

        yield return DownloadFile(downloadUrl, localFilePath, filePath, progressBar, fileNameText, progressPercentText, speedText, currentDownloadedBytes, totalBytesToDownload);
        if (!LastUpdateResult.Success)
            yield break;

        if (!File.Exists(localFilePath))
        {
            LastUpdateResult.ErrorMessage = $"Erro: Arquivo {filePath} não foi salvo em {localFilePath}";
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            LastUpdateResult.Success = false;
            yield break;
        }

        FileInfo fileInfo = new FileInfo(localFilePath);
        Debug.Log($"Tamanho baixado para {filePath}: {fileInfo.Length} bytes (esperado: {expectedSize})");
        // Size is checked before hashing, so a truncated file fails without the cost of computing
        // its hash.
        if (fileInfo.Length != expectedSize)
        {
            LastUpdateResult.ErrorMessage = $"Erro: Tamanho inválido para {filePath}. Esperado: {expectedSize}, Obtido: {fileInfo.Length}";
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            LastUpdateResult.Success = false;
            yield break;
        }

        // A null or empty result from FileUtils.ComputeMD5 is reported as its own error, not as a
        // hash mismatch.
        string downloadedFileHash = FileUtils.ComputeMD5(localFilePath);
        if (string.IsNullOrEmpty(downloadedFileHash))
        {
            LastUpdateResult.ErrorMessage = $"Erro: Falha ao calcular hash para {filePath}";
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            LastUpdateResult.Success = false;
            yield break;
        }
        // Letter case differences between the manifest hash and the computed hash are ignored.
        if (!downloadedFileHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            LastUpdateResult.ErrorMessage = $"Erro: Hash inválido para {filePath}. Esperado: {expectedHash}, Obtido: {downloadedFileHash}";
            fileNameText.text = LastUpdateResult.ErrorMessage;
            Debug.LogError(LastUpdateResult.ErrorMessage);
            LastUpdateResult.Success = false;
            yield break;
        }

        Debug.Log($"Hash verificado OK para {filePath}: {downloadedFileHash}");
        LastUpdateResult.Success = true;
    }

    /// <summary>
    /// Makes up to three attempts with a 2 second pause after each failure, and each attempt writes
    /// outputPath through a new DownloadHandlerFile. It sets LastUpdateResult.Success true on the
    /// first success, or false with a message after the third failure.
    /// </summary>
    private static IEnumerator DownloadFile(
        string url,
        string outputPath,
        string fileName,
        Slider progressBar,
        TMP_Text fileNameText,
        TMP_Text progressPercentText,
        TMP_Text speedText,
        long currentDownloadedBytes,
        long totalBytesToDownload)
    {
        int maxRetries = 3;
        int retryCount = 0;
        while (retryCount < maxRetries)
        {
            using (UnityWebRequest request = UnityWebRequest.Get(url))
            {
                request.SetRequestHeader("Accept-Encoding", "identity");
                request.downloadHandler = new DownloadHandlerFile(outputPath);
                // Timeout in seconds, applied to each attempt separately.
                request.timeout = 120;
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();

                float lastBytes = 0;
                float lastTime = Time.time;
                while (!operation.isDone)
                {
                    // Example: with 500 bytes done before this file, 250 of it received and 2000
                    // in total, the bar shows (500+250)/2000 = 0.375 and the label shows "37.5%".
                    float totalProgress = (float)(currentDownloadedBytes + (long)request.downloadedBytes) / totalBytesToDownload;
                    progressBar.value = totalProgress;
                    fileNameText.text = $"Baixando {Path.GetFileName(fileName)}";
                    progressPercentText.text = $"{(totalProgress * 100f):F1}%";

                    float downloadedBytes = request.downloadedBytes;
                    float deltaBytes = downloadedBytes - lastBytes;
                    float deltaTime = Time.time - lastTime;
                    // Speed is recomputed only once more than 0.2 seconds have passed, and the
                    // label keeps its last value in between. Example: 3 MiB received in 0.5 s
                    // shows "6.00 MB/s".
                    if (deltaTime > 0.2f)
                    {
                        float speed = deltaBytes / deltaTime;
                        if (speedText != null)
                            speedText.text = $"{speed / (1024f * 1024f):F2} MB/s";
                        lastBytes = downloadedBytes;
                        lastTime = Time.time;
                    }
                    yield return null;
                }

                Debug.Log($"Download concluído para {fileName}. Status: {request.result}, Bytes: {request.downloadedBytes}, Código: {request.responseCode}");

                if (request.result == UnityWebRequest.Result.Success)
                {
                    LastUpdateResult.Success = true;
                    yield break;
                }

                fileNameText.text = $"Erro ao baixar {Path.GetFileName(fileName)}: {request.error} (Código: {request.responseCode}). Tentativa {retryCount + 1} de {maxRetries}";
                Debug.LogError($"Erro ao baixar {fileName}: {request.error} (Código: {request.responseCode}, URL: {url})");
                retryCount++;
                yield return new WaitForSeconds(2f);
            }
        }

        LastUpdateResult.ErrorMessage = $"Falha ao baixar {fileName} após {maxRetries} tentativas.";
        fileNameText.text = LastUpdateResult.ErrorMessage;
        Debug.LogError(LastUpdateResult.ErrorMessage);
        LastUpdateResult.Success = false;
    }

    /// <summary>
    /// Resolves both paths to absolute form and requires the candidate to start with the base
    /// folder plus a trailing separator. The separator keeps a sibling folder such as
    /// "VirtualShowRoom2" from matching "VirtualShowRoom". GetFullPath resolves ".." segments
    /// before the comparison, which ignores case; an empty installPath falls back to the current
    /// directory.
    /// </summary>
    private static bool IsInsideInstallPath(string installPath, string candidatePath)
    {
        string basePath = Path.GetFullPath(string.IsNullOrEmpty(installPath) ? "." : installPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(candidatePath);
        return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the parsed manifest.json, or an empty manifest with update = true when the file is
    /// missing or unreadable.
    /// </summary>
    private static Manifest LoadLocalManifest(string installPath)
    {
        string manifestPath = Path.Combine(installPath, "manifest.json");
        if (File.Exists(manifestPath))
        {
            try
            {
                string content = File.ReadAllText(manifestPath);
                return JsonConvert.DeserializeObject<Manifest>(content);
            }
            catch (Exception e)
            {
                Debug.LogError("Erro ao carregar manifest local: " + e.Message);
            }
        }
        return new Manifest { update = true, files = new List<FileEntry>() };
    }

    /// <summary>
    /// Writes indented JSON over manifest.json in a single call, replacing the whole file on each
    /// save.
    /// </summary>
    private static IEnumerator SaveLocalManifest(Manifest manifest, string installPath)
    {
        try
        {
            string manifestPath = Path.Combine(installPath, "manifest.json");
            string json = JsonConvert.SerializeObject(manifest, Formatting.Indented);
            File.WriteAllText(manifestPath, json);
            Debug.Log($"Manifest local salvo em: {manifestPath}");
        }
        catch (Exception e)
        {
            Debug.LogError("Erro ao salvar manifest local: " + e.Message);
            yield break;
        }
        yield return null;
    }
}
