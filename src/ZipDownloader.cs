/*
 * Downloads a patch archive into an install folder and unpacks it as a Unity coroutine, reporting
 * progress to optional UI widgets. DownloadAndExtractZip skips all work when a manifest or pak
 * file already exists. Otherwise it runs DownloadFile, which streams into a .temp file, resumes it
 * with an HTTP Range request when the server allows, and renames it to patch.zip. Each archive
 * entry is then checked by IsInsideFolder before it is written. The outcome is reported only
 * through the static LastExtractionResult, which is replaced at the start of each run.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO.Compression;
using System.IO;
using UnityEngine.Networking;
using System.Collections;
using TMPro;

public static class ZipDownloader
{
    /// <summary>
    /// On any early exit, Success stays false and ErrorMessage names the failing step; on success
    /// ErrorMessage stays null.
    /// </summary>
    public class ExtractionResult
    {
        public bool Success { get; set; } = false;
        public string ErrorMessage { get; set; }
    }

    public static ExtractionResult LastExtractionResult { get; private set; }

    /// <summary>
    /// Every UI argument may be null, since each update checks it first.
    /// </summary>
    public static IEnumerator DownloadAndExtractZip(string installPath, Slider progressBar, TMP_Text fileNameText, TMP_Text progressPercentText, TMP_Text speedText, string zipUrl, TMP_Text connectionStatusText = null)
    {
        // Starting as a failure means every yield break below leaves Success false unless a
        // success path sets it.
        LastExtractionResult = new ExtractionResult { Success = false };

        // Verifica se o patch já foi instalado
        string manifestPath = Path.Combine(installPath, "manifest.json");
        // Either marker file on its own counts as an installed patch; its contents are not
        // checked.
        string pakPath = Path.Combine(installPath, "TVSR_CPlusPlus/Content/Paks/pakchunk0-Windows.pak");
        if (File.Exists(manifestPath) || File.Exists(pakPath))
        {
            LastExtractionResult.Success = true;
            if (fileNameText != null)
            {
                fileNameText.text = "Patch já instalado, pulando download e extração.";
            }
            Debug.Log("Patch já instalado, pulando download e extração.");
            yield break;
        }

        // Patch completo
        if (fileNameText != null)
        {
            fileNameText.text = "Baixando patch completo (primeira instalação)...";
        }
        string zipPath = Path.Combine(installPath, "patch.zip");
        // The partial download lives next to the zip with a .temp suffix; DownloadFile appends to
        // it on resume and renames it to zipPath when complete.
        string tempPath = zipPath + ".temp";

        // DownloadFile signals failure only through UI and logs, with no return value, so the file
        // check below is how a failed download is detected here.
        yield return DownloadFile(zipUrl, zipPath, tempPath, "patch.zip", progressBar, fileNameText, progressPercentText, speedText, connectionStatusText);

        // A leftover .temp file is kept on this path, so a later run can resume from it.
        if (!File.Exists(zipPath))
        {
            LastExtractionResult.ErrorMessage = "Falha ao baixar o patch completo.";
            if (fileNameText != null)
            {
                fileNameText.text = LastExtractionResult.ErrorMessage;
            }
            if (connectionStatusText != null)
            {
                connectionStatusText.text = "Sem conexão";
            }
            yield break;
        }

        // The archive is opened outside the using block because C# forbids yield inside a try that
        // has a catch clause; the using below then disposes it.
        ZipArchive archive;
        try
        {
            archive = ZipFile.OpenRead(zipPath);
        }
        catch (System.Exception e)
        {
            LastExtractionResult.ErrorMessage = "Erro ao abrir ZIP: " + e.Message;
            if (fileNameText != null)
            {
                fileNameText.text = LastExtractionResult.ErrorMessage;
            }
            yield break;
        }

        int totalEntries = archive.Entries.Count;
        int processedEntries = 0;

        // The using disposes the archive when the loop ends or when any yield break inside it
        // exits.
        using (archive)
        foreach (var entry in archive.Entries)
        {
            // If FullName is rooted, Path.Combine returns it unchanged, and names with .. segments
            // resolve outside the folder; the check rejects both. One rejected entry aborts the
            // whole extraction, and files already extracted stay in place.
            string entryPath = Path.Combine(installPath, entry.FullName);
            if (!IsInsideFolder(installPath, entryPath))
            {
                LastExtractionResult.ErrorMessage = $"Erro ao extrair {entry.FullName}: caminho fora da pasta de instalação.";
                if (fileNameText != null)
                {
                    fileNameText.text = LastExtractionResult.ErrorMessage;
                }
                yield break;
            }
            string entryDir = Path.GetDirectoryName(entryPath);
            // This runs for directory entries too, so empty folders in the archive are created.
            if (!Directory.Exists(entryDir))
            {
                Directory.CreateDirectory(entryDir);
            }

            // Directory entries have an empty Name, so only files are extracted and counted.
            if (!string.IsNullOrEmpty(entry.Name))
            {
                // Any exception is recorded and handled after the try, so the UI message and early
                // exit live in one place.
                bool extractionSuccess = true;
                string errorMessage = "";

                try
                {
                    // Existing files are overwritten, so a rerun replaces what an earlier partial
                    // extraction wrote.
                    entry.ExtractToFile(entryPath, true);
                }
                catch (System.Exception e)
                {
                    extractionSuccess = false;
                    errorMessage = e.Message;
                }

                if (!extractionSuccess)
                {
                    LastExtractionResult.ErrorMessage = $"Erro ao extrair {entry.FullName}: {errorMessage}";
                    if (fileNameText != null)
                    {
                        fileNameText.text = LastExtractionResult.ErrorMessage;
                    }
                    yield break;
                }

                // Progress is files done over all entries; for example, the 3rd file of 8 entries
                // gives 3/8, shown as 37.5%.
                float progressFraction = (float)(processedEntries + 1) / totalEntries;
                processedEntries++;

                if (progressBar != null)
                {
                    progressBar.value = progressFraction;
                }

                if (fileNameText != null)
                {
                    fileNameText.text = "Extraindo: " + entry.Name;
                }

                if (progressPercentText != null)
                {
                    progressPercentText.text = string.Format("{0:F1}%", progressFraction * 100f);
                }

                // Yielding once per file spreads extraction over frames, so the UI redraws between
                // files.
                yield return null;
            }
        }

        // Success is set before cleanup, so a failed delete of the zip or temp file does not
        // change the result.
        LastExtractionResult.Success = true;

        // Tenta excluir o ZIP, mas ignora se falhar
        try
        {
            File.Delete(zipPath);
        }
        catch { /* Ignora erros de exclusão */ }

        try
        {
            // On the normal path DownloadFile has already renamed the temp file away; this removes
            // any leftover.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
        catch { /* Ignora erros de exclusão */ }

        if (fileNameText != null)
        {
            fileNameText.text = "Patch completo baixado e extraído com sucesso!";
        }

        if (progressPercentText != null)
        {
            progressPercentText.text = "100%";
        }

        // No transfer is running any more, so the speed readout is cleared.
        if (speedText != null)
        {
            speedText.text = "";
        }

        if (connectionStatusText != null)
        {
            connectionStatusText.text = "Conectado";
        }
    }

    private static bool IsInsideFolder(string baseFolder, string path)
    {
        try
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            // Trailing separators are trimmed so "C:\Games\" and "C:\Games" compare alike; an
            // empty base falls back to the working directory.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd(separators);
            string fullPath = Path.GetFullPath(path);
            // Appending the separator stops a sibling such as "/install2/x" from matching the base
            // "/install". The second test accepts the base folder itself. The comparison is
            // ordinal, so case differences count.
            return fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, System.StringComparison.Ordinal)
                || fullPath.TrimEnd(separators) == basePath;
        }
        catch (System.Exception)
        {
            // Any path that GetFullPath rejects, for example one with invalid characters, counts
            // as outside.
            return false;
        }
    }

    /// <summary>
    /// Downloads url to outputPath through tempPath, resuming a partial temp file when possible.
    /// onBytesDownloaded receives the total byte count, and it is invoked only on the two success
    /// paths.
    /// </summary>
    private static IEnumerator DownloadFile(string url, string outputPath, string tempPath, string fileName, Slider progressBar, TMP_Text fileNameText, TMP_Text progressPercentText, TMP_Text speedText, TMP_Text connectionStatusText, System.Action<long> onBytesDownloaded = null)
    {
        Debug.Log($"Iniciando download de {fileName}, URL: {url}, destino: {outputPath}");

        // Verifica se há um arquivo temporário parcial
        long existingLength = 0;
        if (File.Exists(tempPath))
        {
            // Bytes left on disk by an earlier interrupted run become the resume offset.
            existingLength = new FileInfo(tempPath).Length;
            Debug.Log($"Arquivo temporário encontrado: {tempPath}, tamanho: {existingLength} bytes");
        }

        long totalLength = 0;
        bool supportsRange = false;

        // Faz requisição HTTP HEAD para verificar o tamanho total e suporte a Range
        using (UnityWebRequest headRequest = UnityWebRequest.Head(url))
        {
            // A failed HEAD stops before any GET, leaving the temp file untouched for a later
            // attempt.
            yield return headRequest.SendWebRequest();
            if (headRequest.result != UnityWebRequest.Result.Success)
            {
                if (fileNameText != null)
                {
                    fileNameText.text = $"Erro ao obter tamanho do arquivo: {headRequest.error}";
                }
                if (connectionStatusText != null)
                {
                    connectionStatusText.text = "Sem conexão";
                }
                Debug.LogError($"Erro ao obter tamanho do arquivo: {headRequest.error}");
                yield break;
            }
            totalLength = long.Parse(headRequest.GetResponseHeader("Content-Length"));
            // Resume is attempted only when the server advertises Accept-Ranges with the exact
            // value "bytes".
            supportsRange = headRequest.GetResponseHeader("Accept-Ranges") == "bytes";
            Debug.Log($"Tamanho total do arquivo: {totalLength} bytes, Range suportado: {supportsRange}");
        }

        // Se o arquivo temporário já está completo, move para o destino final
        if (existingLength >= totalLength && File.Exists(tempPath))
        {
            // A temp file at least as large as the reported size is taken as complete and moved
            // into place without a GET.
            Debug.Log("Arquivo temporário já completo, movendo para destino final.");
            try
            {
                // File.Move fails when the destination exists, so the old output is deleted first.
                File.Delete(outputPath);
                File.Move(tempPath, outputPath);
                onBytesDownloaded?.Invoke(existingLength);
                if (connectionStatusText != null)
                {
                    connectionStatusText.text = "Conectado";
                }
                Debug.Log($"Arquivo movido para {outputPath}");
                yield break;
            }
            catch (System.Exception e)
            {
                // Here existingLength is not below totalLength, so the GET setup takes the restart
                // branch: the temp file is deleted and fetched again from zero.
                Debug.LogError($"Erro ao mover arquivo temporário completo: {e.Message}");
                // Continua o download para garantir consistência
            }
        }

        // Faz requisição HTTP GET para baixar o arquivo
        using (UnityWebRequest downloadRequest = UnityWebRequest.Get(url))
        {
            // Example: 40 MB of a 100 MB file on disk with range support sends Range:
            // bytes=41943040- and appends to the file. The same file without range support is
            // deleted, and the download restarts.
            if (existingLength > 0 && existingLength < totalLength && supportsRange)
            {
                downloadRequest.SetRequestHeader("Range", $"bytes={existingLength}-");
                Debug.Log($"Retomando download a partir de {existingLength} bytes");
            }
            else if (existingLength > 0)
            {
                Debug.LogWarning("Servidor não suporta download parcial ou arquivo inválido. Recomeçando do zero.");
                try { File.Delete(tempPath); } catch { }
                existingLength = 0;
            }

            // The second argument makes DownloadHandlerFile append instead of overwrite, so it is
            // true exactly when resuming.
            downloadRequest.downloadHandler = new DownloadHandlerFile(tempPath, existingLength > 0);
            UnityWebRequestAsyncOperation operation = downloadRequest.SendWebRequest();

            // Variáveis para calcular velocidade
            float lastBytes = existingLength;
            float lastTime = Time.time;

            // Each frame refreshes progress until the request finishes. downloadedBytes counts
            // only this request, so the offset is added: for example, 40 MB on disk plus 10 MB
            // received of 100 MB shows 50.0%.
            while (!operation.isDone)
            {
                // Atualiza UI
                float currentProgress = (float)(existingLength + (long)downloadRequest.downloadedBytes) / totalLength;
                if (progressBar != null)
                {
                    progressBar.value = currentProgress;
                }
                if (progressPercentText != null)
                {
                    progressPercentText.text = string.Format("{0:F1}%", currentProgress * 100f);
                }

                // Calcula velocidade de download
                float currentBytes = existingLength + (long)downloadRequest.downloadedBytes;
                float bytesDelta = currentBytes - lastBytes;
                float timeDelta = Time.time - lastTime;
                // Speed is recomputed only after more than 0.2 s, averaging over that window. For
                // example, 1 MB in 0.5 s shows 2.00 MB/s, with MB meaning 1024*1024 bytes.
                if (timeDelta > 0.2f)
                {
                    float speedBytesPerSec = bytesDelta / timeDelta;
                    if (speedText != null)
                    {
                        float speedMBPerSec = speedBytesPerSec / (1024 * 1024);
                        speedText.text = string.Format("{0:F2} MB/s", speedMBPerSec);
                    }
                    lastBytes = currentBytes;
                    lastTime = Time.time;
                }

                if (fileNameText != null)
                {
                    fileNameText.text = $"Baixando: {fileName}";
                }

                // Verifica se houve erro durante o download
                if (downloadRequest.result == UnityWebRequest.Result.ConnectionError ||
                    downloadRequest.result == UnityWebRequest.Result.ProtocolError)
                {
                    // The coroutine stops here and the partial temp file stays on disk, so the
                    // next run can resume it.
                    if (connectionStatusText != null)
                    {
                        connectionStatusText.text = "Sem conexão";
                    }
                    if (fileNameText != null)
                    {
                        fileNameText.text = $"Erro: Conexão perdida ao baixar {fileName}";
                    }
                    Debug.LogError($"Erro de conexão ao baixar {fileName}: {downloadRequest.error}");
                    yield break;
                }

                yield return null;
            }

            // This catches any non-success result that appeared after the loop's last check.
            if (downloadRequest.result != UnityWebRequest.Result.Success)
            {
                if (fileNameText != null)
                {
                    fileNameText.text = $"Erro ao baixar {fileName}: {downloadRequest.error}";
                }
                if (connectionStatusText != null)
                {
                    connectionStatusText.text = "Sem conexão";
                }
                Debug.LogError($"Erro ao baixar {fileName}: {downloadRequest.error}");
                yield break;
            }

            // Renomeia o arquivo temporário para o nome final
            try
            {
                // The completed temp file replaces any existing output, with the same
                // delete-then-move order as the shortcut above.
                if (File.Exists(tempPath))
                {
                    File.Delete(outputPath);
                    File.Move(tempPath, outputPath);
                    Debug.Log($"Download concluído, arquivo movido para {outputPath}");
                }
                else
                {
                    Debug.LogError($"Arquivo temporário {tempPath} não encontrado após download.");
                    if (fileNameText != null)
                    {
                        fileNameText.text = $"Erro: Arquivo temporário não encontrado.";
                    }
                    yield break;
                }
            }
            catch (System.Exception e)
            {
                if (fileNameText != null)
                {
                    fileNameText.text = $"Erro ao finalizar download: {e.Message}";
                }
                Debug.LogError($"Erro ao renomear arquivo temporário: {e.Message}");
                yield break;
            }

            // The reported size includes the resumed bytes, not just this request's.
            onBytesDownloaded?.Invoke(existingLength + (long)downloadRequest.downloadedBytes);
        }

        // Only a successful rename reaches this point, because every failure path above ends with
        // yield break.
        if (connectionStatusText != null)
        {
            connectionStatusText.text = "Conectado";
        }
    }
}
