/*
 * Switches between screen GameObjects so that the current one is active, pushing each screen it
 * leaves onto a stack so the back button can restore it. Start wires the back button and opens the
 * first listed screen. ResetarHistorico drops the history without changing the visible screen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class RouteManager : MonoBehaviour
{
    [Header("Telas (Views)")]
    public List<GameObject> telas;

    [Header("Botão de Voltar")]
    public Button botaoVoltar;

    private Stack<GameObject> historico = new Stack<GameObject>();
    private GameObject telaAtual;

    void Start()
    {
        if (botaoVoltar != null)
            botaoVoltar.onClick.AddListener(Voltar);

        // Inicializa com a primeira tela
        if (telas.Count > 0)
        {
            TrocarPara(telas[0]);
        }
    }

    public void TrocarPara(GameObject novaTela)
    {
        // Switching to the screen already shown pushes nothing, so repeated calls add no duplicate
        // back steps.
        if (telaAtual != null && telaAtual != novaTela)
        {
            historico.Push(telaAtual);
            telaAtual.SetActive(false);
        }

        telaAtual = novaTela;
        telaAtual.SetActive(true);
    }

    public void Voltar()
    {
        if (historico.Count == 0)
            return;

        if (telaAtual != null)
            telaAtual.SetActive(false);

        if (historico.Count > 0)
        {
            telaAtual = historico.Pop();
            telaAtual.SetActive(true);
        }
    }

    public void ResetarHistorico()
    {
        historico.Clear();
    }
}
