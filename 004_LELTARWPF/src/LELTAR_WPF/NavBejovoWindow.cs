/*
 * Merges bursts of DataSet notifications into one queued callback. Each non-null Jelez call stores
 * the newest DataSet, and only the first call while nothing is pending passes a callback to
 * sorbaAllit. When that callback runs, it takes the last stored DataSet and passes it to
 * vegrehajt, but only if alkalmazhato accepts it. For example, Jelez(A) followed by Jelez(B)
 * before the callback runs gives one callback, which processes B.
 */
using LELTAR.NAV;
using System;
using System.Data;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Xml.XPath;
using LELTAR.Shared;
using Microsoft.Data.Sqlite;

namespace LELTAR_WPF
{
    internal sealed class NavUtemezesiJelzesKezelo
    {
        private readonly Action<Action> sorbaAllit;
        private readonly Action<DataSet> vegrehajt;
        private readonly Func<DataSet, bool> alkalmazhato;
        private bool utemezett;
        private DataSet kovetkezo;

        internal NavUtemezesiJelzesKezelo(Action<Action> sorbaAllit, Action<DataSet> vegrehajt, Func<DataSet, bool> alkalmazhato)
        {
            this.sorbaAllit = sorbaAllit;
            this.vegrehajt = vegrehajt;
            this.alkalmazhato = alkalmazhato;
        }

        internal void Jelez(DataSet adatbazis)
        {
            if (adatbazis == null)
                return;

            kovetkezo = adatbazis;
            if (utemezett)
                return;

            utemezett = true;
            sorbaAllit(() =>
            {
                // The pending state is taken and reset before vegrehajt runs, so a Jelez raised
                // during vegrehajt queues a new callback instead of being dropped.
                var varakozo = kovetkezo;
                kovetkezo = null;
                utemezett = false;
                if (alkalmazhato(varakozo))
                    vegrehajt(varakozo);
            });
        }
    }
}
