using System.Data;

namespace LELTAR_WPF
{
    public partial class MainWindow
    {
        // A készletérték-nézetek (FIFO, ár-visszakereséses FIFO, napi grafikon, készlettörténet) ablakai,
        // feldolgozói és a változásfigyeléshez kötött adatbázis és táblái.
        private NapiKeszletertekFeldolgozo napiKeszletertekFeldolgozo = null!;
        private NapiKeszletertekFeldolgozo? keszlettortenetFeldolgozo;
        private NapiKeszletertekGrafikonWindow? napiKeszletertekGrafikonAblak;
        private KeszlettortenetWindow? keszlettortenetAblak;
        private FifoKeszletErtekWindow? keszletErtekAblak;
        private FifoKeszletErtekWindow? arvisszakeresesesKeszletErtekAblak;
        /// <summary>
        /// The DataSet whose table events are subscribed. It is compared by reference with
        /// _adatbazis to decide whether rebinding is needed.
        /// </summary>
        private DataSet? keszletErtekFigyeltAdatbazis;
        /// <summary>
        /// Exactly the tables that received handlers, so unsubscribing detaches those and no
        /// others.
        /// </summary>
        private readonly List<DataTable> keszletErtekFigyeltTablak = new();
    }
}
