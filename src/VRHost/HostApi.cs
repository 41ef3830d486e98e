/*
 * Gives HostBehaviour the functions it draws with. While a module has handed in its interface,
 * windows, text fields, the title style and text focus come from that interface; otherwise from
 * the host's own Windows, TextInput and styles. A module hands in its interface object through the
 * VRHost.Ui data slot (see ModuleApi), which also makes it the owner of the main panel; handing in
 * null gives both back.
 */
using UnityEngine;

namespace VRHost;

internal static class HostApi
{
    internal static ModuleUi? ModUi { get; private set; }

    /// <summary>
    /// Name of the module that draws the main panel; empty while the host's fallback panel is shown.
    /// </summary>
    internal static string? MainPanelOwner { get; private set; }

    /// <summary>Sem interface o painel principal volta para o host.</summary>
    internal static void SetUi(ModuleUi? ui)
    {
        ModUi = ui;
        if (ui == null) MainPanelOwner = null;
    }

    /// <summary>
    /// Published as VRHost.Ui. An object missing any member ModuleUi.Bind needs is refused as a
    /// whole and the current interface stays.
    /// </summary>
    internal static void Claim(string module, object? ui)
    {
        try
        {
            SetUi(ui == null ? null : ModuleUi.Bind(ui));
            MainPanelOwner = ui == null ? null : module;
            HostPlugin.Log.LogInfo(ui == null ? $"VRHost: {module} devolveu a interface" : $"VRHost: interface de {module} instalada");
        }
        catch (Exception ex)
        {
            HostPlugin.Log.LogError($"VRHost: interface de {module} recusada: {ex.Message}");
        }
    }

    internal static Rect Window(string id, Rect initial)
        => ModUi != null ? ModUi.Window(id, initial) : Windows.Window(id, initial);

    internal static string TextField(Rect r, string value, int max, char mask, string key, string hint, string file, int line)
        => ModUi != null ? ModUi.TextField(r, value, max, mask, key, hint, file, line) : TextInput.Field(r, value, max, mask, key, hint, file, line);

    internal static GUIStyle? TitleStyle => ModUi != null ? ModUi.Title() : HostBehaviour.Title;

    /// <summary>Botao "Entrar" do modo gratis: abre o login no painel.</summary>
    internal static void ShowLogin()
    {
        Session.LoginOpen = true;
        HostPlugin.ShowPanel();
    }

    internal static void ClearTextFocus()
    {
        if (ModUi != null) ModUi.ClearTextFocus();
        else TextInput.Unfocus();
    }
}
