/*
 * Checks how the launcher copes with the patch server going away and coming back, through the
 * connection status text and the file patch.zip.temp. Tests stop the server with
 * site.Server.Dispose and bring it back with site.Start. The server's Requests queue then shows
 * which patch.zip requests were made.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class ConnectionTests
{
    static readonly string temp = Path.Combine(Site.InstallPath, "patch.zip.temp");

    [Fact]
    public void TheStatusFollowsTheServerStoppingAndStarting()
    {
        using (var site = new Site())
        {
            var status = LauncherScene.Build().patcher.connectionStatusText;
            // The limits are seconds of frames: 5 to first see "Conectado", then up to 7 for each
            // change after the server stops or restarts.
            Assert.True(Engine.RunUntil(() => status.text == "Conectado", 5));
            site.Server.Dispose();
            Assert.True(Engine.RunUntil(() => status.text == "Sem conexão", 7));
            site.Start();
            Assert.True(Engine.RunUntil(() => status.text == "Conectado", 7));
        }
    }

    [Fact]
    public void WhenTheConnectionComesBackAPartialTempIsResumedWithARangeAndThePatchGoesOnToTheGame()
    {
        using (var site = new Site())
        {
            Directory.CreateDirectory(Site.InstallPath);
            // A temp holding the first 1000 bytes of the zip makes the resumed download ask for
            // "bytes=1000-", as the request check below expects.
            File.WriteAllBytes(temp, File.ReadAllBytes(site.ZipPath).Take(1000).ToArray());
            site.Server.Dispose();
            var scene = PatchFlowTests.Authorized();
            Assert.True(Engine.RunUntil(() => !scene.authorization.loadingPanel.activeSelf, 10));
            Assert.Equal("Erro ao extrair patch: Falha ao baixar o patch completo.", scene.patcher.fileNameText.text);

            site.Start();
            // With a condition that never holds, RunUntil returns true only when Application.Quit
            // ends the loop, and false after 30 seconds.
            Assert.True(Engine.RunUntil(() => false, 30), "the game's start quits the launcher");
            Assert.Equal("VirtualShowRoom pronto para iniciar!", scene.patcher.fileNameText.text);
            Assert.Equal(new[] { "HEAD /fullpatch/patch.zip", "GET /fullpatch/patch.zip bytes=1000-" }, site.Server.Requests.Where(request => request.Contains("patch.zip")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(site.Root, Site.Paks + "pak")), File.ReadAllBytes(Path.Combine(Site.InstallPath, Site.Paks + "pak")));
            Assert.False(File.Exists(temp));
        }
    }

    [Fact]
    public void ACompleteTempIsUsedWithoutANewDownload()
    {
        using (var site = new Site())
        {
            Directory.CreateDirectory(Site.InstallPath);
            File.Copy(site.ZipPath, temp);
            PatchFlowTests.Authorized();
            Assert.True(Engine.RunUntil(() => ZipDownloader.LastExtractionResult.Success, 10));
            // A HEAD alone, with no GET, shows that the complete temp was taken as the patch.
            Assert.Equal(new[] { "HEAD /fullpatch/patch.zip" }, site.Server.Requests.Where(request => request.Contains("patch.zip")));
            Assert.True(File.Exists(Path.Combine(Site.InstallPath, "VirtualShowRoom.exe")));
        }
    }
}
