/*
 * Makes the dictionary's implicit Window style reach derived window classes, since WPF applies an
 * implicit style only to the exact type used as its key. The code enumerates the concrete Window
 * subclasses in the given assemblies, or in this assembly when none are given, and stores the same
 * Style under each type key that is still free. Kiterjeszt returns how many keys it added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace LELTAR_WPF
{
    /// <summary>
    /// Az implicit Window-stílust a szerelvények konkrét Window-leszármazottainak típuskulcsa alá is
    /// felveszi, ha azokhoz még nincs saját erőforrás.
    /// </summary>
    internal static class UiAblakAlapstilusKiterjeszto
    {
        internal static int Kiterjeszt(ResourceDictionary eroforrasok, params Assembly[] szerelvenyek)
        {
            if (eroforrasok == null)
                throw new ArgumentNullException(nameof(eroforrasok));

            // Without a Style stored under typeof(Window) there is nothing to extend, so the
            // result is 0.
            if (!(eroforrasok[typeof(Window)] is Style alapstilus))
                return 0;

            var alkalmazottStilusok = 0;
            foreach (var tipus in AblakTipusok(szerelvenyek))
            {
                // A style already keyed by the type is kept, so a repeated call adds nothing for
                // types that are already covered.
                if (eroforrasok.Contains(tipus))
                    continue;

                eroforrasok[tipus] = alapstilus;
                alkalmazottStilusok++;
            }
            return alkalmazottStilusok;
        }

        internal static IEnumerable<Type> AblakTipusok(params Assembly[] szerelvenyek)
        {
            // A null or empty argument falls back to the assembly that contains this class.
            if (szerelvenyek == null || szerelvenyek.Length == 0)
                szerelvenyek = new[] { typeof(UiAblakAlapstilusKiterjeszto).Assembly };

            var tipusok = new List<Type>();
            foreach (var szerelveny in szerelvenyek)
            {
                if (szerelveny == null)
                    continue;

                foreach (var tipus in BiztonsagosTipusok(szerelveny))
                {
                    // Skips Window itself, abstract classes, non-Window types, and the null
                    // entries left by a partial type load.
                    if (tipus == null || tipus == typeof(Window) || tipus.IsAbstract ||
                        !typeof(Window).IsAssignableFrom(tipus))
                        continue;
                    tipusok.Add(tipus);
                }
            }
            return tipusok;
        }

        private static IEnumerable<Type> BiztonsagosTipusok(Assembly szerelveny)
        {
            try
            {
                return szerelveny.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // ReflectionTypeLoadException.Types lists the types that did load and holds null
                // where a type failed; AblakTipusok filters out those nulls.
                return ex.Types ?? Array.Empty<Type>();
            }
        }
    }
}
