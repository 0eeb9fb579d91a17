using System;

namespace LELTAR_WPF
{
    /// <summary>
    /// A hálózati kiértékelést csak a nem elérhetőből elérhetőre forduló átmenet indítja;
    /// a tartósan elérhető állapotot nem ismétli.
    /// </summary>
    internal sealed class NavHalozatiTrigger
    {
        private readonly Action _utemez;
        private bool _elerheto;
        private bool _leallt;

        internal NavHalozatiTrigger(Action utemez) => _utemez = utemez ?? throw new ArgumentNullException(nameof(utemez));

        /// <summary>
        /// With utemez false the state still becomes available, so the next true call schedules
        /// nothing. After Leallit all calls are ignored.
        /// </summary>
        internal void Frissit(bool elerheto, bool utemez = true)
        {
            if (_leallt) return;
            bool elteres = elerheto && !_elerheto;
            _elerheto = elerheto;
            if (elteres && utemez) _utemez();
        }

        internal void Leallit() => _leallt = true;
    }
}
