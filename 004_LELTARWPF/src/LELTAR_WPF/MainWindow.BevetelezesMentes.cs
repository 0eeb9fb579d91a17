/*
 * Groups four optional delegates a caller can set: a message display taking two strings and a
 * message type, two post-save refreshes, and a database save.
 */
using System;
using System.Windows;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace LELTAR_WPF;

internal sealed class BevetelezesMentesCallbackok
{
    public Action<string, string, BevetelezesMentesUzenetTipus>? UzenetMegjelenitese { get; set; }
    public Action? SikertelenMentesUtanFrissites { get; set; }
    public Action? SikeresMentesUtanFrissites { get; set; }
    public Action? AdatbazisMentese { get; set; }
}
