/*
 * Shows the labels assigned to one product row as clickable preview buttons, and lets the user
 * add, print, edit or unassign them. Label assignments are always reloaded from the row through
 * TermekCimkeKezelo before each change, then handed to the mentes callback and redrawn by Frissit.
 * Every user action runs through Muvelet, so exceptions end up in the error text block instead of
 * escaping. The shared folyamatban flag blocks other actions while an asynchronous print is
 * running. While the panel is loaded, it listens to the static template-change event and to its
 * window's move, resize and DPI events, and it detaches from both on unload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace LELTAR_WPF
{
    /// <summary>Terméklap-szintű címkegombok hozzáadással, nyomtatással és törléssel.</summary>
    internal sealed class TermekCimkekPanel : StackPanel
    {
        internal WrapPanel CimkeGombok { get; } = new();
        /// <summary>
        /// Replaced with a new popup on each add click, so the setter stays private and callers
        /// must read it again after that.
        /// </summary>
        internal Popup SablonValasztoPopup { get; private set; } = new();
        internal Button HozzaadasGomb { get; } = new()
        {
            Content = "Címke hozzáadása",
            Margin = new Thickness(0, 4, 0, 4),
            VerticalAlignment=VerticalAlignment.Top
        };

        private readonly DataRow termek;
        private readonly Func<decimal?>? aktualisArLekerdezes;
        private readonly Action<Guid>? eltavolitasKerve;
        private readonly Action<IReadOnlyList<TermekCimke>> mentes;
        private readonly ICimkeSablonTarolo tarolo;
        private readonly Action<Guid> nyomtatas;
        private readonly ICimkeNyomtatoKimenet nyomtato;
        private readonly Func<CimkeNyomtatoProfil> profilLekerdezes;
        private readonly Func<CimkeNyomtatoProfil, CimkeMeret, Task<CimkeDriverTerulet>> driverLekerdezes;
        /// <summary>
        /// Shared error line that Muvelet and printing write exception messages into; each new
        /// action hides it again first.
        /// </summary>
        private readonly TextBlock hiba = new() { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        /// <summary>
        /// Wrapper around the add button. The layout methods move this wrapper, not the button
        /// itself, between the panel and the label row.
        /// </summary>
        private readonly WrapPanel hozzaadas = new();
        /// <summary>
        /// Set only while NyomtatVagySzerkeszt runs; the add, edit and remove handlers return early
        /// while it is true.
        /// </summary>
        private bool folyamatban;
        private readonly Func<Visual, Vector> kepernyoMeretLekerdezes;
        /// <summary>
        /// Window whose events are attached, kept so the same handlers can be detached even after
        /// the panel has left it.
        /// </summary>
        private Window? figyeltAblak;
        private bool tomorElrendezes;
        private bool kozosMuveletiSor;

        internal TermekCimkekPanel(DataRow termek,Action<IReadOnlyList<TermekCimke>> mentes,Action<Guid>? nyomtatas=null,ICimkeSablonTarolo? tarolo=null,ICimkeNyomtatoKimenet? nyomtato=null,Func<CimkeNyomtatoProfil>? profilLekerdezes=null,Func<CimkeNyomtatoProfil,CimkeMeret,Task<CimkeDriverTerulet>>? driverLekerdezes=null,Func<Visual,Vector>? kepernyoMeretLekerdezes=null,Func<decimal?>? aktualisArLekerdezes=null,Action<Guid>? eltavolitasKerve=null,Func<decimal?>? aktualisAr=null)
        {
            this.termek=termek;
            // An explicitly given aktualisArLekerdezes wins; aktualisAr is used only when that one
            // is null.
            this.aktualisArLekerdezes=aktualisArLekerdezes??aktualisAr;
            this.eltavolitasKerve=eltavolitasKerve;
            this.mentes=mentes;
            // Külön nyomtatási művelet nélkül a program saját címkenyomtató ablaka nyílik (mint a termékszerkesztőben).
            this.nyomtatas=nyomtatas??(id=>new TermekCimkeNyomtatasWindow(termek,id,mentes,this.tarolo,null,this.nyomtato,this.profilLekerdezes,this.driverLekerdezes,this.aktualisArLekerdezes){Owner=Window.GetWindow(this)}.ShowDialog());
            this.tarolo=tarolo??new CimkeSablonTarolo(null);
            this.kepernyoMeretLekerdezes=kepernyoMeretLekerdezes??CimkeKepernyoMeret.Lekerdez;
            this.nyomtato=nyomtato??new CimkeNyomtatoKezelo();
            this.profilLekerdezes=profilLekerdezes??(() => CimkeNyomtatoProfilKezelo.AktivProfil(NyomtatoBeallitasTarolo.Betolt()));
            this.driverLekerdezes=driverLekerdezes??((profil,meret) => Task.Run(() => CimkeNyomtatoPlatform.LekerdezTerulet(profil,meret)));
            Margin=new(0,12,0,0);
            Children.Add(new TextBlock{Text="Termék címkéi"});
            Children.Add(CimkeGombok);
            VerticalAlignment=VerticalAlignment.Top;
            CimkeGombok.VerticalAlignment=VerticalAlignment.Top;
            hozzaadas.VerticalAlignment=VerticalAlignment.Top;
            HozzaadasGomb.SetResourceReference(StyleProperty,"UiMasodlagosGombSzinStilus");
            hozzaadas.Children.Add(HozzaadasGomb);
            Children.Add(hozzaadas);
            hiba.SetResourceReference(StyleProperty,"UiHibaStilus");
            Children.Add(hiba);
            // The whole add flow runs inside Muvelet, so a failure while loading templates shows
            // up as error text.
            HozzaadasGomb.Click+=(_,_)=>Muvelet(()=>{
                if(folyamatban)return;
                SablonValasztoPopup.IsOpen=false;
                // Templates already assigned to the product are left out of the picker, so a
                // template can be chosen once per product.
                var foglalt=TermekCimkeKezelo.Betolt(termek).Select(c=>c.SablonAzonosito).ToHashSet();
                SablonValasztoPopup=new CimkeSablonValasztoPopup(
                    HozzaadasGomb,
                    this.tarolo.Betolt().Sablonok.Where(s=>!foglalt.Contains(s.Azonosito)).ToList(),
                    s=>Elonezet(s,new TermekCimke{SablonAzonosito=s.Azonosito}),
                    sablon=>Muvelet(()=>{
                        // Reloaded because the popup may have stayed open while the assignments
                        // changed; choosing a template that is already present does nothing.
                        var frissCimkek=TermekCimkeKezelo.Betolt(termek);
                        if(frissCimkek.Any(c=>c.SablonAzonosito==sablon.Azonosito))return;
                        frissCimkek.Add(new TermekCimke{SablonAzonosito=sablon.Azonosito});
                        mentes(frissCimkek);
                        Frissit();
                    }));
                SablonValasztoPopup.IsOpen=true;
            });
            // Unsubscribing before subscribing keeps a single handler when Loaded fires again
            // after reparenting.
            Loaded+=(_,_)=>{
                CimkeSablonTarolo.Valtozott-=SablonokValtoztak;
                CimkeSablonTarolo.Valtozott+=SablonokValtoztak;
                // Detaches from the previous window first, since the panel may now sit in a
                // different one.
                AblakFigyelesLeallit();
                figyeltAblak=Window.GetWindow(this);
                if(figyeltAblak!=null)
                {
                    figyeltAblak.LocationChanged+=KepernyoValtozott;
                    figyeltAblak.SizeChanged+=KepernyoValtozott;
                    figyeltAblak.DpiChanged+=KepernyoValtozott;
                }
                Frissit();
            };
            // Removing the handler from the static event stops that event from keeping a reference
            // to this panel after unload.
            Unloaded+=(_,_)=>{
                CimkeSablonTarolo.Valtozott-=SablonokValtoztak;
                SablonValasztoPopup.IsOpen=false;
                AblakFigyelesLeallit();
            };
            // Builds the buttons at once, so they exist before the panel is first loaded.
            Frissit();
        }

        private void SablonokValtoztak()
        {
            // A statikus értesítés akár másik szálról is érkezhet.
            if(Dispatcher.HasShutdownStarted||Dispatcher.HasShutdownFinished)return;
            // Calls from another thread are queued onto the UI thread, and the method then runs
            // again there.
            if(!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(SablonokValtoztak));
                return;
            }
            // An unloaded panel no longer listens; Loaded will call Frissit anyway.
            if(!IsLoaded)return;
            SablonValasztoPopup.IsOpen=false;
            Frissit();
        }

        internal void TomoritElrendezest()
        {
            if(tomorElrendezes)return;
            tomorElrendezes=true;
            // The title is the first TextBlock child, because the error TextBlock is added after
            // it.
            Children.OfType<TextBlock>().First().Visibility=Visibility.Collapsed;
            Children.Remove(hozzaadas);
            // Frissit clears CimkeGombok and puts the wrapper back at index 0 while compact mode
            // is on, so the add button stays first.
            CimkeGombok.Children.Insert(0,hozzaadas);
            Margin=new(0);
        }

        internal void BeallitMuveletiSort(FrameworkElement muveletek)
        {
            if(kozosMuveletiSor)return;
            kozosMuveletiSor=true;
            Children.Remove(hozzaadas);
            Children.Remove(CimkeGombok);
            // An element can have only one parent panel, so it is detached before it goes into the
            // grid.
            if(muveletek.Parent is Panel regiSzulo)regiSzulo.Children.Remove(muveletek);
            var sor=new Grid();
            // The label buttons fill the star column, and the moved controls keep their natural
            // width in the auto column.
            sor.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
            sor.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
            sor.Children.Add(CimkeGombok);
            sor.Children.Add(muveletek);
            Grid.SetColumn(muveletek,1);
            muveletek.VerticalAlignment=VerticalAlignment.Bottom;
            hozzaadas.VerticalAlignment=HozzaadasGomb.VerticalAlignment=VerticalAlignment.Bottom;
            // Index 1 puts the row right after the title, in the place CimkeGombok had.
            Children.Insert(1,sor);
            Frissit();
        }

        /// <summary>Újraépíti a termék sablonjainak előnézeti gombjait.</summary>
        internal void Frissit()=>Muvelet(() => {
            // Disabled while the row is rebuilt. If an exception occurs before the last step, the
            // button stays disabled and the message appears in the error text.
            HozzaadasGomb.IsEnabled=false;
            var sablonok=tarolo.Betolt().Sablonok;
            var cimkek=TermekCimkeKezelo.Betolt(termek);
            CimkeGombok.Children.Clear();
            if(tomorElrendezes)CimkeGombok.Children.Add(hozzaadas);
            foreach(var cimke in cimkek)
            {
                var toltoSablon=sablonok.FirstOrDefault(s=>s.Azonosito==cimke.SablonAzonosito);
                var gomb=new Button{
                    Content=toltoSablon!=null ? Elonezet(toltoSablon,cimke) : "Hiányzó címkesablon",
                    ToolTip=toltoSablon?.Nev,
                    Tag=cimke.SablonAzonosito,
                    Padding=new(0),
                    Margin=new(0,4,6,4),
                    VerticalAlignment=VerticalAlignment.Top,
                    HorizontalContentAlignment=System.Windows.HorizontalAlignment.Left,
                    VerticalContentAlignment=VerticalAlignment.Top
                };
                gomb.SetResourceReference(StyleProperty,"UiMasodlagosGombSzinStilus");
                gomb.SetResourceReference(Control.TemplateProperty,"TermekCimkeGombSablon");
                // foreach creates a new loop variable for each pass, so each handler captures its
                // own label's template id.
                gomb.Click+=async(_,_)=>await NyomtatVagySzerkeszt(cimke.SablonAzonosito,gomb);
                var menu=new ContextMenu();
                var torles=new MenuItem{Header="Hozzárendelés megszüntetése"};
                torles.Click+=(_,_)=>Torol(cimke.SablonAzonosito);
                menu.Items.Add(torles);
                var szerkesztes=new MenuItem {Header="Címkeszövegek szerkesztése", IsEnabled=toltoSablon!=null};
                szerkesztes.Click+=(_,_)=>Muvelet(()=>{
                    if(folyamatban)return;
                    nyomtatas(cimke.SablonAzonosito);
                    Frissit();
                });
                menu.Items.Add(szerkesztes);
                gomb.ContextMenu=menu;
                CimkeGombok.Children.Add(gomb);
            }
            if(kozosMuveletiSor)CimkeGombok.Children.Add(hozzaadas);
                // Enabled only if some template is not yet assigned. With templates A and B and a
                // label for A, it is enabled; with labels for both, or with no templates at all,
                // it is disabled.
                HozzaadasGomb.IsEnabled=sablonok.Any(s=>cimkek.All(c=>c.SablonAzonosito!=s.Azonosito));
            FrissitKepernyoMeretet();
        });

        private void Torol(Guid azonosito)=>Muvelet(()=>{
            if(folyamatban)return;
            // When a removal callback is given, it takes the place of the local load, remove and
            // save steps.
            if(eltavolitasKerve!=null){eltavolitasKerve(azonosito);Frissit();return;}
            var cimkek=TermekCimkeKezelo.Betolt(termek);
            // RemoveAll also drops duplicate entries with the same template id.
            cimkek.RemoveAll(c=>c.SablonAzonosito==azonosito);
            mentes(cimkek);
            Frissit();
        });

        private void KepernyoValtozott(object? sender,EventArgs e) => FrissitKepernyoMeretet();
        private void AblakFigyelesLeallit()
        {
            if(figyeltAblak==null)return;
            figyeltAblak.LocationChanged-=KepernyoValtozott;
            figyeltAblak.SizeChanged-=KepernyoValtozott;
            figyeltAblak.DpiChanged-=KepernyoValtozott;
            figyeltAblak=null;
        }

        /// <summary>A képernyőméret alapján méretezi a gombokban lévő előnézetet.</summary>
        internal void FrissitKepernyoMeretet()
        {
            var meret=kepernyoMeretLekerdezes(this);
            foreach(var gomb in CimkeGombok.Children.OfType<Button>())
            {
                // Buttons whose content is a string (a missing template) have no preview to scale.
                if(gomb.Content is not Canvas elonezet)continue;
                // Skipping a scale that is already equal avoids a needless re-layout on every move
                // or resize event.
                if(elonezet.LayoutTransform is ScaleTransform aktualis&&aktualis.ScaleX==meret.X&&aktualis.ScaleY==meret.Y)continue;
                elonezet.LayoutTransform=new ScaleTransform(meret.X,meret.Y);
            }
        }

                private async Task NyomtatVagySzerkeszt(Guid sablonId,Button gomb) {
            if(folyamatban)return;
            folyamatban = true;
            gomb.IsEnabled = false;
            try {
                hiba.Visibility = Visibility.Collapsed;
                // A new controller is built for each click, so it works with the templates as
                // stored at that moment.
                var vezerlo = new CimkeSablonSzerkesztoVezerlo(tarolo,new AlapCimkeRaszterRenderelo(),nyomtato);
                vezerlo.Betolt();
                vezerlo.KivalasztSablont(sablonId);
                // Single throws if the assignment is gone or appears twice; the catch shows that
                // message.
                var mentett = TermekCimkeKezelo.Betolt(termek).Single(c=>c.SablonAzonosito==sablonId);
                // If any visible unbound text object has no saved value yet, the edit dialog opens
                // instead of printing, so the label is not printed with empty fields.
                if (vezerlo.KivalasztottSablon.Objektumok.OfType<CimkeSzovegObjektum>()
                    .Where(s=>s.Lathato&&s.Adatforras==CimkeAdatforras.Kotetlen)
                    .Any(s=>!mentett.KotetlenSzovegek.ContainsKey(s.KotetlenAzonosito)))
                {nyomtatas(sablonId);Frissit();return;}
                var profil = profilLekerdezes();
                // A null profile fails this check as well, because null?.Aktiv is not true.
                if (profil?.Aktiv != true)
                    throw new InvalidOperationException("Nincs aktív címkenyomtató-profil.");
                // By default the printable area is queried on a thread-pool task, so the UI thread
                // stays free during the await.
                var driver = await driverLekerdezes(profil,vezerlo.KivalasztottSablon.CimkeMeret);
                vezerlo.FrissitNyomtatoTeruletet(profil,driver);
                vezerlo.FrissitElonezetet(KeszitCimkeAdatokat(mentett));
                vezerlo.Nyomtat(profil);
            } catch (Exception ex) {
                hiba.Text = ex.Message;
                hiba.Visibility = Visibility.Visible;
            } finally {
                folyamatban = false;
                gomb.IsEnabled = true;
            }
        }

        /// <summary>Terméklap-címke előnézeti gombját állítja elő.</summary>
        private Canvas Elonezet(CimkeSablon sablon,TermekCimke cimke)
        {
            const double kepernyoDpi=96;
            // Maps reference raster pixels to 96-DPI screen units. At a 300 DPI reference, skala
            // is 0.32, so a 600-pixel-wide image shows as 192 units.
            double skala=kepernyoDpi/sablon.ReferenciaRaszterOsztalyDpi;
            var terv=CimkeSablonSzarmaztato.Szarmaztat(sablon,sablon.ReferenciaRaszterOsztalyDpi,false);
            var eredmeny=CimkeRaszterRenderer.Keszit(terv,KeszitCimkeAdatokat(cimke));
            // Converts millimetres to screen units: a 50 mm label is 50*96/25.4, about 189 units
            // wide. ClipToBounds cuts off whatever spills past that size.
            var canvas=new Canvas{
                Width=(double)sablon.CimkeMeret.SzelessegMm*kepernyoDpi/25.4,
                Height=(double)sablon.CimkeMeret.MagassagMm*kepernyoDpi/25.4,
                Background=Brushes.White,
                ClipToBounds=true
            };
            var kep=new Image {
                Source=eredmeny.Kep.BitmapSource,
                Stretch=Stretch.Fill,
                Width=eredmeny.Kep.Width*skala,
                Height=eredmeny.Kep.Height*skala
            };
            RenderOptions.SetBitmapScalingMode(kep,BitmapScalingMode.HighQuality);
            // The raster starts at the safe rectangle's corner, so its offset is scaled the same
            // way as the image.
            Canvas.SetLeft(kep,terv.BiztonsagosTeglalap.X*skala);
            Canvas.SetTop(kep,terv.BiztonsagosTeglalap.Y*skala);
            canvas.Children.Add(kep);
            // Csak a képernyős előnézet sarkait kerekíti; a nyomtatási raszter nem változik.
            CimkeElonezetAlak.Kerekit(canvas, 7.559055118110237);
            return canvas;
        }

        /// <summary>Azonos termékfeliratozási adatokat ad a szerkesztő előnézetéhez és a nyomtatási dialógushoz.</summary>
        internal CimkeTermekAdatok KeszitCimkeAdatokat(TermekCimke cimke)
            => CimkeTermekAdatok.DataRowBol(termek,cimke.KotetlenSzovegek,cimke.Nev,cimke.ArFormatum,aktualisArLekerdezes?.Invoke());

        /// <summary>Felhasználói műveletként kezeli a hibát és kivételt nem hagy kilépni.</summary>
        private bool Muvelet(Action muvelet)
        {
            // The error line is hidden before each run, so an earlier message clears once an
            // action succeeds. The return value tells the caller whether the action finished.
            try { hiba.Visibility=Visibility.Collapsed; muvelet(); return true; }
            catch(Exception e){ hiba.Text=e.Message;hiba.Visibility=Visibility.Visible;return false; }
        }
    }
}
