/*
 * Records authorization as the PlayerPrefs integer "Authorized" set to 1 and then raises
 * OnAuthorized. IsAlreadyAuthorized reads the same key back and treats a missing key as 0.
 */
using System;
using UnityEngine;

public class AuthorizationManager : MonoBehaviour
{
    [Header("UI Elements")]
    public GameObject loadingPanel;

    public event Action OnAuthorized;

    public bool IsAlreadyAuthorized()
    {
        return PlayerPrefs.GetInt("Authorized", 0) == 1;
    }

    // Chamado pelo onClick do botão de autorização.
    public void Authorize()
    {
        PlayerPrefs.SetInt("Authorized", 1);
        OnAuthorized?.Invoke();
    }
}
