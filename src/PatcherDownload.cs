/*
 * Drives the launcher's update flow from a Unity scene. Once authorization is reported,
 * RunPatchingProcess runs its steps in order: full zip download when manifest.json is missing,
 * manifest-based file updates, NexusGuard file download, starting NexusGuard, and finding and
 * launching the game. A failed step hides the loading panel and stops. Alongside it,
 * MonitorConnection checks connectivity on a loop. It stops the running download and the patching
 * coroutine when the check fails, and restarts the flow after an interruption once the connection
 * returns. isDownloading, wasInterrupted and the coroutine handles are the state both loops share.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;
using System.Collections;

public class PatcherDownload : MonoBehaviour
{
    [Header("UI Elements")]
    public Slider progressBar;
    public TMP_Text fileNameText;
    public TMP_Text progressPercentText;
    public TMP_Text speedText;
    public TMP_Text connectionStatusText;
    public Button playButton;

    [Header("Authorization")]
    public AuthorizationManager authManager;

    [Header("Paths")]
    private string installPath;
    private string localManifestPath;
    private string nexusGuardPath;
    private string exePath;

    /// <summary>
    /// True while one of the three download coroutines runs; MonitorConnection only stops a
    /// download while this is set.
    /// </summary>
    private bool isDownloading = false;
    private Coroutine downloadCoroutine;
    private Coroutine patchingCoroutine;
    /// <summary>
    /// Set when a step fails or the connection drops. MonitorConnection restarts the flow on
    /// reconnect only while this is true and no download is running.
    /// </summary>
    private bool wasInterrupted = false;

    void Start()
    {
        // Play stays disabled until FindAndSetExecutable finds the executable.
        playButton.interactable = false;
        InitializePathsAndDirectories();

        if (authManager == null)
        {
            Debug.LogError("AuthManager não está atribuído!");
            return;
        }

        if (connectionStatusText == null)
        {
            Debug.LogWarning("connectionStatusText não está atribuído no Inspector!");
        }
        else
        {
            connectionStatusText.text = "Iniciando...";
        }

        // Subscribing before the IsAlreadyAuthorized check means the flow starts whether
        // authorization is already present or arrives later.
        authManager.OnAuthorized += StartPatchingIfAuthorized;
        if (authManager.IsAlreadyAuthorized())
        {
            patchingCoroutine = StartCoroutine(RunPatchingProcess());
        }
        StartCoroutine(MonitorConnection());
    }

    private void StartPatchingIfAuthorized()
    {
        patchingCoroutine = StartCoroutine(RunPatchingProcess());
    }

    private void InitializePathsAndDirectories()
    {
        // Example: a profile folder P gives P/VirtualShowRoom, which holds manifest.json and the
        // NexusGuard folder.
        installPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "VirtualShowRoom");
        localManifestPath = Path.Combine(installPath, "manifest.json");
        nexusGuardPath = Path.Combine(installPath, "NexusGuard");

        if (!Directory.Exists(installPath))
            Directory.CreateDirectory(installPath);
        if (!Directory.Exists(nexusGuardPath))
            Directory.CreateDirectory(nexusGuardPath);
    }

    private IEnumerator RunPatchingProcess()
    {
        if (authManager.loadingPanel != null)
        {
            authManager.loadingPanel.SetActive(true);
        }

        // ManifestManager writes manifest.json only after a successful update, so its absence
        // marks a fresh or unfinished install and triggers the full zip first.
        if (!File.Exists(localManifestPath))
        {
            isDownloading = true;
            wasInterrupted = false;
            Debug.Log("Iniciando download do patch.zip...");
            downloadCoroutine = StartCoroutine(ZipDownloader.DownloadAndExtractZip(
                installPath, 
                progressBar, 
                fileNameText, 
                progressPercentText, 
                speedText,
                "https://update.patchserver.example/fullpatch/patch.zip",
                connectionStatusText
            ));
            // Yielding the stored Coroutine waits for it to finish, and keeping the handle lets
            // MonitorConnection stop it.
            yield return downloadCoroutine;
            isDownloading = false;

            if (!ZipDownloader.LastExtractionResult.Success)
            {
                fileNameText.text = "Erro ao extrair patch: " + ZipDownloader.LastExtractionResult.ErrorMessage;
                wasInterrupted = true;
                Debug.LogError("Download/extraction falhou: " + ZipDownloader.LastExtractionResult.ErrorMessage);
                if (authManager.loadingPanel != null)
                {
                    authManager.loadingPanel.SetActive(false);
                }
                yield break;
            }
        }

        isDownloading = true;
        // Runs even right after the zip, so extracted files are still checked against the remote
        // manifest.
        downloadCoroutine = StartCoroutine(ManifestManager.DownloadChangedFiles(
            installPath, 
            progressBar, 
            fileNameText, 
            progressPercentText, 
            speedText));
        yield return downloadCoroutine;
        isDownloading = false;

        if (!ManifestManager.LastUpdateResult.Success)
        {
            fileNameText.text = "Erro ao atualizar arquivos: " + ManifestManager.LastUpdateResult.ErrorMessage;
            wasInterrupted = true;
            Debug.LogError("Manifest update falhou: " + ManifestManager.LastUpdateResult.ErrorMessage);
            if (authManager.loadingPanel != null)
            {
                authManager.loadingPanel.SetActive(false);
            }
            yield break;
        }

        isDownloading = true;
        downloadCoroutine = StartCoroutine(NexusGuardDownloader.DownloadNexusGuard(
            nexusGuardPath, 
            progressBar, 
            fileNameText, 
            progressPercentText, 
            speedText));
        yield return downloadCoroutine;
        isDownloading = false;

        if (!NexusGuardDownloader.LastDownloadResult.Success)
        {
            fileNameText.text = "Erro ao baixar NexusGuard: " + NexusGuardDownloader.LastDownloadResult.ErrorMessage;
            wasInterrupted = true;
            Debug.LogError("NexusGuard download falhou: " + NexusGuardDownloader.LastDownloadResult.ErrorMessage);
            if (authManager.loadingPanel != null)
            {
                authManager.loadingPanel.SetActive(false);
            }
            yield break;
        }

        // ExecuteNexusGuard has already written its error to fileNameText, so only the panel is
        // hidden here.
        if (!GameExecutor.ExecuteNexusGuard(nexusGuardPath, fileNameText))
        {
            if (authManager.loadingPanel != null)
            {
                authManager.loadingPanel.SetActive(false);
            }
            yield break;
        }

        GameExecutor.FindExecutableResult findResult = null;
        // The callback runs synchronously inside FindAndSetExecutable, so findResult is assigned
        // before this yield returns.
        yield return GameExecutor.FindAndSetExecutable(installPath, fileNameText, playButton, result => findResult = result);
        
        if (findResult.Success)
        {
            exePath = findResult.ExePath;
        }
        else
        {
            fileNameText.text = findResult.ErrorMessage;
            if (authManager.loadingPanel != null)
            {
                authManager.loadingPanel.SetActive(false);
            }
            yield break;
        }

        if (authManager.loadingPanel != null)
        {
            authManager.loadingPanel.SetActive(false);
        }
        
        ExecuteGame();
    }

    /// <summary>
    /// Reads exePath, which stays empty until the executable search succeeds; with an empty path
    /// GameExecutor shows an error instead of launching.
    /// </summary>
    public void ExecuteGame()
    {
        GameExecutor.ExecuteGame(exePath, fileNameText);
    }

    /// <summary>
    /// Waits one second, then checks connectivity in an endless loop with a 5 second pause after
    /// each check.
    /// </summary>
    private IEnumerator MonitorConnection()
    {
        yield return new WaitForSeconds(1f);
        Debug.Log("Iniciando monitoramento de conexão...");

        while (true)
        {
            bool isConnected = false;
            // The result comes back through a callback because a coroutine cannot return a value.
            yield return StartCoroutine(CheckInternetConnection(result => isConnected = result));

            if (!isConnected)
            {
                if (connectionStatusText != null)
                {
                    connectionStatusText.text = "Sem conexão";
                    Debug.Log("Atualizando UI: Sem conexão");
                }

                // Stops both the inner download and the outer patching flow, so the flow cannot
                // move on to its next step after the download is cut off.
                if (isDownloading && downloadCoroutine != null)
                {
                    Debug.Log("Conexão perdida, parando download...");
                    StopCoroutine(downloadCoroutine);
                    StopCoroutine(patchingCoroutine);
                    downloadCoroutine = null;
                    wasInterrupted = true;
                    isDownloading = false;
                }
            }
            else
            {
                if (connectionStatusText != null)
                {
                    connectionStatusText.text = "Conectado";
                    Debug.Log("Atualizando UI: Conectado");
                }

                if (!isDownloading && wasInterrupted)
                {
                    Debug.Log("Conexão restaurada, verificando download interrompido...");
                    // Both branches start RunPatchingProcess from the top. Resuming differs only
                    // in setting isDownloading before the flow begins.
                    if (WasDownloadInterrupted())
                    {
                        Debug.Log("Download interrompido detectado, retomando...");
                        ResumeInterruptedDownload();
                    }
                    else
                    {
                        Debug.Log("Nenhum download interrompido encontrado, reiniciando processo...");
                        wasInterrupted = false;
                        patchingCoroutine = StartCoroutine(RunPatchingProcess());
                    }
                }
            }

            yield return new WaitForSeconds(5f);
        }
    }

    /// <summary>
    /// Any result other than success, including hitting the 5 second timeout, counts as
    /// disconnected.
    /// </summary>
    private IEnumerator CheckInternetConnection(System.Action<bool> callback)
    {
        using (UnityWebRequest ping = UnityWebRequest.Get("https://www.google.com"))
        {
            ping.timeout = 5;
            yield return ping.SendWebRequest();
            bool isConnected = ping.result == UnityWebRequest.Result.Success;
            Debug.Log("Teste de conexão: " + (isConnected ? "Conectado" : "Sem conexão"));
            callback(isConnected);
        }
    }

    private bool WasDownloadInterrupted()
    {
        // Only the existence of this file is checked.
        string tempFilePath = Path.Combine(installPath, "patch.zip.temp");
        bool fileExists = File.Exists(tempFilePath);
        Debug.Log($"Verificando interrupção: arquivo temporário existe? {fileExists} (caminho: {tempFilePath})");
        return fileExists;
    }

    private void ResumeInterruptedDownload()
    {
        Debug.Log("Iniciando retomada do download...");
        isDownloading = true;
        wasInterrupted = false;

        patchingCoroutine = StartCoroutine(RunPatchingProcess());
    }
}
