// The launcher's scene, built in code as the scene file would hold it, then run in the stand-in's frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds the scene's key objects so that tests can reach them after Build, for example the
/// patcher's status text or the authorize button.
/// </summary>
public class LauncherScene
{
    public PatcherDownload patcher;
    public AuthorizationManager authorization;
    public Button authorizeButton;
    public RouteManager routes;
    public List<Button> screenButtons;
    public TabController tabs;
    public TabController.TabButtonPair[] tabPairs;
    public TMP_Dropdown[] dropdowns;
    public TMP_Text dropdownText;
    public Button dropdownButton;

    static void Main()
    {
        // Build's result is not kept. Engine.Run reaches every object through GameObject.all, and
        // the typed commands find objects by name.
        Build();
        Engine.Run(Console.In);
    }

    public static LauncherScene Build()
    {
        // Clearing first drops the objects and coroutines of an earlier Build, so a test can build
        // the scene twice in one run and see only the second.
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
        // This is set before any frame runs, so the patcher already holds it when the frame loop
        // calls its Start on the first frame.
        patcher.authManager = authorization;
        scene.authorizeButton = ButtonCalling("Autorizar", authorization.Authorize);

        var routes = scene.routes = new GameObject("Navegacao").AddComponent<RouteManager>();
        routes.telas = new List<GameObject> { new GameObject("TelaInicio"), new GameObject("TelaNoticias") };
        routes.telas.ForEach(tela => tela.SetActive(false));
        routes.botaoVoltar = new GameObject("Voltar").AddComponent<Button>();
        // Button names drop the "Tela" prefix from each screen name: "TelaInicio" gives "IrInicio"
        // and "TelaNoticias" gives "IrNoticias". Each lambda keeps its own screen, so "click
        // IrNoticias" calls TrocarPara with TelaNoticias.
        scene.screenButtons = routes.telas.Select(tela => ButtonCalling("Ir" + tela.name.Substring("Tela".Length), () => routes.TrocarPara(tela))).ToList();

        scene.tabs = new GameObject("Abas").AddComponent<TabController>();
        // This makes two pairs, "AbaGeral" with "CanvasGeral" and "AbaAudio" with "CanvasAudio",
        // which then go into the TabController's private tabs field the way a scene file would
        // fill it.
        scene.tabPairs = new[] { "Geral", "Audio" }
            .Select(name => new TabController.TabButtonPair { button = new GameObject("Aba" + name).AddComponent<Button>(), canvas = new GameObject("Canvas" + name) })
            .ToArray();
        SetSerialized(scene.tabs, "tabs", scene.tabPairs);

        var sample = new GameObject("DropdownSample").AddComponent<DropdownSample>();
        SetSerialized(sample, "text", scene.dropdownText = Text("TextoDropdown"));
        scene.dropdowns = new[] { "DropdownSemPlaceholder", "DropdownComPlaceholder" }.Select(name => new GameObject(name).AddComponent<TMP_Dropdown>()).ToArray();
        // The two dropdowns differ only in this starting value: -1 for the one with a placeholder
        // and 0 for the other.
        scene.dropdowns[1].value = -1;
        SetSerialized(sample, "dropdownWithoutPlaceholder", scene.dropdowns[0]);
        SetSerialized(sample, "dropdownWithPlaceholder", scene.dropdowns[1]);
        scene.dropdownButton = ButtonCalling("BotaoDropdown", sample.OnButtonClick);
        return scene;
    }

    // Sets a private serialized field, as Unity's scene loading does.
    static void SetSerialized(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    static TextMeshProUGUI Text(string name) => new GameObject(name).AddComponent<TextMeshProUGUI>();

    /// <summary>
    /// Each button sits on its own GameObject with the given name, and that is the name the typed
    /// command "click NAME" looks up. When names repeat, the command takes the first object
    /// created.
    /// </summary>
    static Button ButtonCalling(string name, Action onClick)
    {
        var button = new GameObject(name).AddComponent<Button>();
        button.onClick.AddListener(onClick);
        return button;
    }
}
