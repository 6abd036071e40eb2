// The launcher's scene, built in code as the scene file would hold it, then run in the stand-in's frame loop.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LauncherScene
{
    public PatcherDownload patcher;
    public AuthorizationManager authorization;
    public Button authorizeButton;

    static void Main()
    {
        Build();
        Engine.Run(Console.In);
    }

    public static LauncherScene Build()
    {
        Engine.Clear();
        var scene = new LauncherScene();
        var patcher = scene.patcher = new GameObject("Patcher").AddComponent<PatcherDownload>();
        patcher.progressBar = new GameObject("BarraProgresso").AddComponent<Slider>();
        patcher.fileNameText = Text("NomeArquivo");
        patcher.progressPercentText = Text("Porcentagem");
        patcher.speedText = Text("Velocidade");
        patcher.connectionStatusText = Text("StatusConexao");
        patcher.playButton = ButtonCalling("Jogar", patcher.ExecuteGame);

        var authorization = scene.authorization = new GameObject("Autorizacao").AddComponent<AuthorizationManager>();
        authorization.loadingPanel = new GameObject("PainelCarregando");
        authorization.loadingPanel.SetActive(false);
        patcher.authManager = authorization;
        scene.authorizeButton = ButtonCalling("Autorizar", authorization.Authorize);
        return scene;
    }

    static TMP_Text Text(string name) => new GameObject(name).AddComponent<TextMeshProUGUI>();

    static Button ButtonCalling(string name, Action onClick)
    {
        var button = new GameObject(name).AddComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }
}
