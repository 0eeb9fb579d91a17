/*
 * Shows one text box per identifier, plus an add button and an error line, and remembers for each
 * box the value last saved (null while never saved). Enter in an editable box, or its Delete menu
 * item, runs Ment. Ment passes the old and new value to the MentesKerve callback and only
 * afterwards updates the box list, so a failing callback leaves the boxes unchanged and shows its
 * message. The owner reads Ertekek, VanValtozas and CikkszamCserek, listens to Valtozott and
 * MentettAllapotValtozott, and pushes stored values back through FrissitMentettErtekeket or
 * ElfogadMentettErtekeket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LELTAR_WPF
{
    /// <summary>ismétlődő azonosító mezők kezelése, amelyek egymás mellé kerülhetnek</summary>
    internal sealed class AzonositoMezoLista : Grid
    {
        /// <summary>
        /// Mentett is null for a box that was never saved, and the members below use that to tell
        /// new boxes from stored ones.
        /// </summary>
        private sealed class MezoAllapot
        {
            internal TextBox Mezo;internal string Mentett;
        }

        /// <summary>
        /// Every add and remove touches this list and the mezok panel together, so both hold the
        /// same boxes.
        /// </summary>
        private readonly List<MezoAllapot> allapotok=new();
        private readonly Panel mezok;
        private readonly TextBlock hiba=new(){ TextWrapping=TextWrapping.Wrap, Visibility=Visibility.Collapsed };
        private readonly bool vizszintes;
        private readonly double mezoSzelesseg;
        private readonly bool szerkesztheto;
        private readonly string mezoTag;

        internal Button HozzaadasGomb{get;}
        internal Action<string,string> MentesKerve{get;set;}
        internal event Action HozzaadasKerve;
        internal event Action Valtozott;
        internal event Action MentettAllapotValtozott;
        /// <summary>
        /// Trimmed, non-empty texts with case-insensitive duplicates dropped: " a1 ", "A1" and ""
        /// yield just "a1".
        /// </summary>
        internal IReadOnlyList<string> Ertekek=>allapotok.Select(a=>a.Mezo.Text.Trim()).Where(s=>s.Length>0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        internal IReadOnlyList<string> MentettErtekek=>allapotok.Select(a=>a.Mentett).Where(s=>!string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        /// <summary>
        /// True for any unsaved box, even an empty one just added, or for a box whose trimmed text
        /// differs ordinally from its saved value.
        /// </summary>
        internal bool VanValtozas=>allapotok.Any(a=>a.Mentett==null || a.Mezo.Text.Trim()!=a.Mentett);
        /// <summary>
        /// Maps each saved value to the trimmed text now in its box, for saved boxes that were
        /// edited; a cleared box maps to an empty string.
        /// </summary>
        internal IReadOnlyDictionary<string,string> CikkszamCserek=>allapotok.Where(a=>a.Mentett!=null && a.Mezo.Text.Trim()!=a.Mentett).ToDictionary(a=>a.Mentett,a=>a.Mezo.Text.Trim(),StringComparer.OrdinalIgnoreCase);

        /// <summary>a még nem mentett mezők mentett és aktuális értékét adja vissza párokként</summary>
        internal string[][] RogzitFuggoSzerkesztest()=>allapotok.Where(a=>a.Mentett==null || a.Mezo.Text!=a.Mentett).Select(a=>new string[]{a.Mentett,a.Mezo.Text}).ToArray();

        /// <summary>visszaállítja a RogzitFuggoSzerkesztest által rögzített, nem mentett mezőértékeket</summary>
        internal void VisszaallitFuggoSzerkesztest(string[][] puffer)
        {
            // A null buffer counts as empty. A pair whose saved value is null always gets a fresh
            // box; otherwise the box is found case-insensitively or recreated as a saved box. For
            // example, [[null,"B7"],["A1","A2"]] adds a box with B7 and sets box A1 to A2.
            var sorok=puffer??Array.Empty<string[]>();
            foreach(var par in sorok)
            {
                var allapot=par[0]==null
                    ? HozzaadMezot(null)
                    : allapotok.FirstOrDefault(a=>string.Equals(a.Mentett,par[0],StringComparison.OrdinalIgnoreCase)) ?? HozzaadMezot(par[0]);
                if(allapot!=null)allapot.Mezo.Text=par[1];
            }
        }

        /// <summary>ellenőrzi, hogy minden mező egyetlen cikkszámot tartalmaz, és mentett mező nem maradt üresen</summary>
        internal void EllenorizCikkszamokat()
        {
            // Only unsaved boxes may be blank, and a ';' or a line break in any box is rejected.
            foreach(var a in allapotok)if((a.Mentett!=null && string.IsNullOrWhiteSpace(a.Mezo.Text))||a.Mezo.Text.IndexOfAny(new[]{';','\r','\n'})>=0)throw new InvalidOperationException("Egy mezőben egyetlen cikkszám adható meg. Törléshez használd a jobbklikkes Törlés műveletet.");
        }

        /// <summary>
        /// Blank and duplicate values are skipped, and elsoMezo, if given, is reused as the box for
        /// the first value.
        /// </summary>
        internal AzonositoMezoLista(IEnumerable<string> ertekek,string tag,bool szerkesztheto,string hozzaadasFelirat,TextBox elsoMezo=null,string kulonMezoTag=null,bool vizszintes=false,double mezoSzelesseg=220)
        {
            this.szerkesztheto=szerkesztheto;
            this.vizszintes=vizszintes;
            this.mezoSzelesseg=mezoSzelesseg;
            // Horizontal mode puts the boxes and the button together in one WrapPanel in a single
            // column; vertical mode stacks the boxes and gives the button a second Auto column.
            mezok=vizszintes?new WrapPanel():new StackPanel();
            mezoTag=kulonMezoTag ?? tag+".Mezo";
            ColumnDefinitions.Add(new ColumnDefinition());
            if(!vizszintes)ColumnDefinitions.Add(new ColumnDefinition(){Width=GridLength.Auto});
            RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            Children.Add(mezok);
            HozzaadasGomb=new Button
            {
                Content=hozzaadasFelirat,
                Tag=tag+".Hozzaadas",
                ToolTip=hozzaadasFelirat,
                Margin=new Thickness(4,2,2,2),
                VerticalAlignment=VerticalAlignment.Top
            };
            // Binding a wrapping TextBlock to the content lets a long button label wrap.
            var szoveg=new FrameworkElementFactory(typeof(TextBlock));
            szoveg.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding());
            szoveg.SetValue(TextBlock.TextWrappingProperty,TextWrapping.Wrap);
            HozzaadasGomb.ContentTemplate=new DataTemplate{VisualTree=szoveg};
            if(vizszintes)
            {
                HozzaadasGomb.Margin=new Thickness(0,2,8,2);
                mezok.Children.Add(HozzaadasGomb);
            }else
            {
                Grid.SetColumn(HozzaadasGomb,1);
                Children.Add(HozzaadasGomb);
            }
            hiba.Style=UiStilusEroforrasKezelo.Kotelezo("UiHibaStilus");
            Grid.SetRow(hiba,1);
            Grid.SetColumnSpan(hiba,2);
            Children.Add(hiba);
            foreach(var ertek in ertekek.Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                HozzaadMezot(ertek.Trim(),elsoMezo);
                elsoMezo=null;
            }
            // Ha már létezik még nem mentett mező, oda kerül a fókusz, így nem jönnek létre duplikált üres mezők.
            HozzaadasGomb.Click+=(_,_)=>
            {
                if(!szerkesztheto)
                {
                    HozzaadasKerve?.Invoke();
                    return;
                }
                var uj=allapotok.FirstOrDefault(c=>c.Mentett==null) ?? HozzaadMezot(null);
                Valtozott?.Invoke();
                // Input priority runs below layout and render, so a box created just now is laid
                // out before it is scrolled into view and focused.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,(Action)(() =>
                {
                    uj.Mezo.BringIntoView();
                    uj.Mezo.Focus();
                    Keyboard.Focus(uj.Mezo);
                }));
            };
        }

        /// <summary>
        /// Passing null for mentett makes an empty, unsaved box. Enter and the Delete menu item
        /// both call Ment with this same state object.
        /// </summary>
        private MezoAllapot HozzaadMezot(string mentett,TextBox mezo=null)
        {
            mezo??=new TextBox();
            var allapot=new MezoAllapot{Mezo=mezo,Mentett=mentett};
            mezo.Text=mentett ?? "";
            mezo.Tag=mezoTag;
            mezo.MinHeight=28;
            mezo.Margin=new Thickness(0,2,0,2);
            if(vizszintes)
            {
                mezo.Width=mezoSzelesseg;
                mezo.Margin=new Thickness(0,2,8,2);
            }
            mezo.IsReadOnly=!szerkesztheto;
            mezo.VerticalContentAlignment=VerticalAlignment.Center;
            mezo.TextChanged+=(_,_)=>Valtozott?.Invoke();
            mezo.PreviewKeyDown+=(_,e)=>
            {
                if(e.Key==Key.Enter && szerkesztheto){e.Handled=true;Ment(allapot,false);}
            };
            var menu=new ContextMenu();
            menu.Items.Add(new MenuItem{Header="Másolás",Command=ApplicationCommands.Copy,CommandTarget=mezo});
            var torol=new MenuItem{Header="Törlés"};
            torol.Click+=(_,_)=>Ment(allapot,true);
            menu.Items.Add(torol);
            mezo.ContextMenu=menu;
            allapotok.Add(allapot);
            mezok.Children.Add(mezo);
            return allapot;
        }

        /// <summary>
        /// Nothing in allapotok changes before MentesKerve returns, so a validation or callback
        /// exception only shows its message and refocuses the box. The callback is skipped when the
        /// trimmed text equals the saved value exactly.
        /// </summary>
        private void Ment(MezoAllapot allapot,bool torles)
        {
            hiba.Visibility=Visibility.Collapsed;
            var uj=torles ? null : allapot.Mezo.Text.Trim();
            try
            {
                if(!torles && string.IsNullOrWhiteSpace(uj))throw new InvalidOperationException("A cikkszámot ki kell tölteni. Törléshez használd a jobbklikkes Törlés műveletet.");

                // An unsaved box is removed locally, without MentesKerve, because nothing stored
                // exists for it.
                if(torles && allapot.Mentett==null)
                {
                    allapotok.Remove(allapot);mezok.Children.Remove(allapot.Mezo);
                }else
                {
                    if(!string.Equals(allapot.Mentett,uj,StringComparison.Ordinal))
                    {
                        if(MentesKerve==null)throw new InvalidOperationException("Az azonosító mentése nem elérhető.");
                        MentesKerve(allapot.Mentett,uj);
                    }
                    // A box whose new value another box already holds as saved is dropped. For
                    // example, editing B1 to "a1" beside A1 calls MentesKerve("B1","a1") and then
                    // removes the B1 box.
                    if(torles || allapotok.Any(a=>a!=allapot && string.Equals(a.Mentett,uj,StringComparison.OrdinalIgnoreCase)))
                    {
                        allapotok.Remove(allapot);mezok.Children.Remove(allapot.Mezo);
                    }
                    else
                    {
                        allapot.Mentett=uj;allapot.Mezo.Text=uj;
                    }
                    MentettAllapotValtozott?.Invoke();
                }
                Valtozott?.Invoke();
                HozzaadasGomb.Focus();
            }
            catch(Exception ex)
            {
                hiba.Text=ex.Message;hiba.Visibility=Visibility.Visible;
                allapot.Mezo.Focus();
            }
        }
        internal void ElfogadMentettErtekeket(IEnumerable<string> ertekek)
        {
            // Unlike FrissitMentettErtekeket alone, this also discards unsaved boxes and unsaved
            // edits before rebuilding.
            foreach(var allapot in allapotok)mezok.Children.Remove(allapot.Mezo);
            allapotok.Clear();
            hiba.Visibility=Visibility.Collapsed;
            FrissitMentettErtekeket(ertekek);
        }
        /// <summary>a mentett értékekhez igazítja a mezőket; a még nem mentett mezők megmaradnak</summary>
        internal void FrissitMentettErtekeket(IEnumerable<string> ertekek)
        {
            // Saved boxes whose value is no longer listed are removed, and missing values get a
            // saved box. Unsaved boxes, and edited text in the boxes that are kept, stay as they
            // are.
            var ujErtekek=ertekek.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            foreach(var allapot in allapotok.Where(a=>a.Mentett!=null && !ujErtekek.Contains(a.Mentett,StringComparer.OrdinalIgnoreCase)).ToArray())
            {
                allapotok.Remove(allapot);
                mezok.Children.Remove(allapot.Mezo);
            }
            foreach(var uj in ujErtekek)if(!allapotok.Any(a=>string.Equals(a.Mentett,uj,StringComparison.OrdinalIgnoreCase)))HozzaadMezot(uj);
            MentettAllapotValtozott?.Invoke();
            Valtozott?.Invoke();
        }
    }
}
