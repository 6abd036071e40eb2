/*
 * Runs the launcher scene end to end against the folder a Site serves. After authorization the
 * scene goes through the manifest files, the guard's files and patch.zip to starting the game.
 * Each fault case checks the error text left in the patcher's file name text. Tests run one at a
 * time, as set for the assembly, because the Engine, GameObject.all and the PlayerPrefs file are
 * shared.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PatchFlowTests
{
    public static LauncherScene Authorized()
    {
        var scene = LauncherScene.Build();
        // A tenth of a second of frames gives each component its Start before the click, since the
        // frame loop calls Start on the first frame after an object is created.
        Engine.RunUntil(() => false, 0.1f);
        scene.authorizeButton.onClick.Invoke();
        return scene;
    }

    static string Installed(string file) => Path.Combine(Site.InstallPath, file);

    [Fact]
    public void AuthorizationRunsTheWholePatchToTheGameAndALaterStartPatchesAtOnce()
    {
        using (var site = new Site())
        {
            var scene = LauncherScene.Build();
            Engine.RunUntil(() => false, 1.5f);
            // Before authorization the server sees only "GET /" requests: nothing of the patch is
            // fetched and nothing is installed.
            Assert.All(site.Server.Requests, request => Assert.Equal("GET /", request));
            Assert.False(Directory.Exists(Installed("TVSR_CPlusPlus")));

            scene.authorizeButton.onClick.Invoke();
            Assert.True(scene.authorization.loadingPanel.activeSelf);
            Assert.True(Engine.RunUntil(() => false, 60), "the game's start quits the launcher");
            Assert.Equal("VirtualShowRoom pronto para iniciar!", scene.patcher.fileNameText.text);
            Assert.True(scene.patcher.playButton.interactable);
            Assert.False(scene.authorization.loadingPanel.activeSelf);
            Assert.False(File.Exists(Installed("patch.zip")));
            Assert.True(File.Exists(Installed("VirtualShowRoom.exe")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(site.Root, Site.Paks + "ucas")), File.ReadAllBytes(Installed(Site.Paks + "ucas")));
            var saved = JsonConvert.DeserializeObject<ManifestManager.Manifest>(File.ReadAllText(Installed("manifest.json")));
            Assert.Equal(site.Manifest.files[0].ucas.hash, saved.files[0].ucas.hash);
            Assert.Equal(5, Directory.GetFiles(Installed("NexusGuard")).Length);

            // Emptying the queue leaves only the second start's requests for the check below.
            while (site.Server.Requests.TryDequeue(out _)) { }
            scene = LauncherScene.Build();
            // The Authorized key written by the first run is still in the PlayerPrefs file. This
            // fresh scene, with no click, fetches manifest.json alone besides the root checks, and
            // then the game start quits it.
            Assert.True(Engine.RunUntil(() => false, 30));
            Assert.Equal(new[] { "GET /manifest.json" }, site.Server.Requests.Where(request => request != "GET /"));
        }
    }

    [Fact]
    public void AZipEntryOutsideTheInstallFolderIsRefused()
    {
        using (new Site("../fora.txt"))
        {
            var scene = Authorized();
            Assert.True(Engine.RunUntil(() => !scene.authorization.loadingPanel.activeSelf, 30));
            Assert.Equal("Erro ao extrair patch: Erro ao extrair ../fora.txt: caminho fora da pasta de instalação.", scene.patcher.fileNameText.text);
            // The refused entry must leave no file one level above the install folder.
            Assert.False(File.Exists(Path.Combine(Site.InstallPath, "..", "fora.txt")));
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void APatchZipLeftByAFailedExtractionIsReplacedByTheNewDownload(bool completeTemp)
    {
        using (var site = new Site())
        {
            Directory.CreateDirectory(Site.InstallPath);
            // The leftover patch.zip is not a zip at all. With completeTemp, a whole zip also
            // waits as patch.zip.temp, and in both cases the extraction must succeed.
            File.WriteAllText(Installed("patch.zip"), "zip antigo");
            if (completeTemp)
                File.Copy(site.ZipPath, Installed("patch.zip.temp"));
            Authorized();
            Assert.True(Engine.RunUntil(() => ZipDownloader.LastExtractionResult.Success, 10));
            Assert.True(File.Exists(Installed("VirtualShowRoom.exe")));
        }
    }

    [Fact]
    public void AGuardFileThatFailsToDownloadIsNotKept()
    {
        using (var site = new Site())
        {
            // Removing the .pdb from the served folder gives a 404 for that one guard file, which
            // then must not remain in the install folder.
            File.Delete(Path.Combine(site.Root, "team/NexusGuard/raw/main/NexusGuard.pdb"));
            var scene = Authorized();
            Assert.True(Engine.RunUntil(() => !scene.authorization.loadingPanel.activeSelf, 30));
            Assert.Equal("Erro ao baixar NexusGuard: HTTP/1.1 404 Not Found", scene.patcher.fileNameText.text);
            Assert.False(File.Exists(Installed("NexusGuard/NexusGuard.pdb")));
        }
    }

    [Theory]
    [InlineData("path", "Erro: Caminho inválido no manifest remoto para ../fora.pak")]
    [InlineData("size", "Erro: Tamanho inválido para " + Site.Paks + "ucas. Esperado: 200009, Obtido: 200008")]
    [InlineData("md5", "Erro: Hash inválido para " + Site.Paks + "ucas. Esperado: 00000000000000000000000000000000")]
    [InlineData("missing", "Falha ao baixar " + Site.Paks + "ucas após 3 tentativas.")]
    public void AManifestUpdateFaultEndsInItsErrorText(string fault, string error)
    {
        using (var site = new Site())
        {
            var group = site.Manifest.files[0];
            if (fault == "path")
                group.file = "../fora.pak";
            // In the size case the served ucas file is 200008 bytes, so raising the manifest's
            // size by one makes it expect 200009, as the inline data says.
            if (fault == "size")
                group.ucas.size++;
            if (fault == "md5")
                group.ucas.hash = new string('0', 32);
            if (fault == "missing")
                File.Delete(Path.Combine(site.Root, group.ucas.file));
            site.WriteManifest();

            var scene = Authorized();
            Assert.True(Engine.RunUntil(() => !scene.authorization.loadingPanel.activeSelf, 30));
            // StartsWith is used because the text may go on past the expected part, for example
            // after the expected hash in the md5 case.
            Assert.StartsWith("Erro ao atualizar arquivos: " + error, scene.patcher.fileNameText.text);
            Assert.False(ManifestManager.LastUpdateResult.Success);
        }
    }

    [Fact]
    public void WithNoGuardOrNoExecutableTheErrorTextShows()
    {
        using (new Site())
        {
            // The folder holds only Desinstalar.exe, which the test expects not to be taken as the
            // game's executable.
            string empty = Directory.CreateDirectory(Installed("vazia")).FullName;
            File.WriteAllBytes(Path.Combine(empty, "Desinstalar.exe"), new byte[1]);
            var text = new GameObject("Texto").AddComponent<TextMeshProUGUI>();
            var playButton = new GameObject("Jogar").AddComponent<Button>();
            playButton.interactable = false;

            Assert.False(GameExecutor.ExecuteNexusGuard(empty, text));
            Assert.Equal("Erro: NexusGuard.exe não encontrado.", text.text);

            GameExecutor.FindExecutableResult found = null;
            // A single MoveNext runs the coroutine to its first yield or its end, which is enough
            // for it to report through the callback.
            GameExecutor.FindAndSetExecutable(empty, text, playButton, result => found = result).MoveNext();
            Assert.False(found.Success);
            Assert.Equal("Erro: Nenhum executável encontrado.", text.text);
            Assert.False(playButton.interactable);

            GameExecutor.ExecuteGame(found.ExePath, text);
            Assert.Equal("Erro: Executável do aplicação não encontrado.", text.text);
        }
    }
}
