using UnityEngine;
using UnityEngine.UI;

public class TabController : MonoBehaviour
{
    [System.Serializable]
    public struct TabButtonPair
    {
        public Button button;
        public GameObject canvas;
    }

    [SerializeField]
    private TabButtonPair[] tabs;
    [SerializeField]
    private int defaultTabIndex = 0;

    void Start()
    {
        // Adiciona um listener a cada botão para mostrar o canvas correspondente
        for (int i = 0; i < tabs.Length; i++)
        {
            // The loop variable is a single variable for the whole loop, so without this copy
            // every listener would call ShowTab(tabs.Length).
            int index = i; // Captura o índice no loop
            if (tabs[i].button != null)
            {
                tabs[i].button.onClick.AddListener(() => ShowTab(index));
            }
        }

        // Mostra o canvas padrão ao inicializar
        ShowTab(defaultTabIndex);
    }

    public void ShowTab(int index)
    {
        // An out-of-range index, including a bad defaultTabIndex, is logged and leaves every
        // canvas as it was.
        if (index < 0 || index >= tabs.Length)
        {
            Debug.LogWarning($"Índice de aba inválido: {index}. Deve estar entre 0 e {tabs.Length - 1}.");
            return;
        }

        // Percorre todos os canvases e ativa apenas o correspondente ao índice
        for (int i = 0; i < tabs.Length; i++)
        {
            if (tabs[i].canvas != null)
            {
                // Every other canvas is switched off, so at most one tab is visible.
                tabs[i].canvas.SetActive(i == index);
            }
        }
    }
}
