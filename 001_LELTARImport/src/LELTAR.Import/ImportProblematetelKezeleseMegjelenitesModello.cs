/*
 * Serves as the per-row view model for one problem item in an import. It holds the source row's
 * values, one flag per field that a field-name filter reads, and a decision that can be set
 * directly or through three radio-style boolean properties. Writing Decision forces Kihagyas when
 * MustSkip is set. It then raises change notifications for Decision and for all three booleans, so
 * bound controls refresh together. RadioGroupName gives each row its own group key built from
 * SourceRowIndex, so options in different rows stay independent.
 */
using System;
using System.Runtime.CompilerServices;

namespace LELTAR.Import
{
    internal sealed class ImportProblemasTetelSor : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing store for Decision; the three boolean properties have no state of their own and
        /// read this value through Decision.
        /// </summary>
        private ImportProblemasTetelDontes _decision;

        public int SourceRowIndex { get; set; }

        public int SourceRowNumber { get; set; }

        public string? CategoryName { get; set; }

        public string? ProductName { get; set; }

        public string? ArticleNumber { get; set; }

        public string? Barcode { get; set; }

        public string? Quantity { get; set; }

        public string? ProblemDescription { get; set; }

        public bool IsCategoryMeaningful { get; set; }

        public bool IsProductNameMeaningful { get; set; }

        public bool IsArticleNumberMeaningful { get; set; }

        public bool IsBarcodeMeaningful { get; set; }

        public bool IsQuantityMeaningful { get; set; }

        public bool MustSkip { get; set; }

        /// <summary>
        /// Computed on each read from MustSkip; MustSkip is a plain auto-property, so changing it
        /// raises no notification for this property or for Decision.
        /// </summary>
        public bool CanChooseNonSkipDecision => !MustSkip;

        /// <summary>
        /// Maps one of five exact, case-sensitive field names to its flag; any other name,
        /// including a different casing, throws ArgumentOutOfRangeException.
        /// </summary>
        internal bool IsFieldMeaningful(string fieldName)
        {
            switch (fieldName)
            {
                case "Category":
                    return IsCategoryMeaningful;

                case "ProductName":
                    return IsProductNameMeaningful;

                case "ArticleNumber":
                    return IsArticleNumberMeaningful;

                case "Barcode":
                    return IsBarcodeMeaningful;

                case "Quantity":
                    return IsQuantityMeaningful;

                default:
                    throw new ArgumentOutOfRangeException(nameof(fieldName), fieldName, "Ismeretlen problématétel-szűrőmező.");
            }
        }

        /// <summary>
        /// Gives each row a distinct group name, e.g. SourceRowIndex 12 gives "problem_12";
        /// invariant culture keeps the digits free of culture formatting.
        /// </summary>
        public string RadioGroupName => "problem_" + SourceRowIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public ImportProblemasTetelDontes Decision
        {
            get => _decision;

            set
            {
                // A row that must be skipped cannot hold another decision: with MustSkip true,
                // assigning CsakTermektorzs or Szolgaltatas stores Kihagyas instead.
                var normalized = MustSkip && value != ImportProblemasTetelDontes.Kihagyas
                    ? ImportProblemasTetelDontes.Kihagyas
                    : value;

                // Returns without notifying when the normalized value equals the current one,
                // including when normalization maps a new request back to Kihagyas.
                if (_decision == normalized)
                    return;

                _decision = normalized;
                // Notifies Decision first, then each derived boolean, since all three getters
                // compare against Decision and would otherwise show stale checks.
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsSkip));
                OnPropertyChanged(nameof(IsProductOnly));
                OnPropertyChanged(nameof(IsService));
            }
        }

        public bool IsSkip
        {
            get => Decision == ImportProblemasTetelDontes.Kihagyas;
            set
            {
                // Only a true write changes the decision; a false write, as when another option in
                // the group becomes checked, is ignored.
                if (value)
                    Decision = ImportProblemasTetelDontes.Kihagyas;
            }
        }

        public bool IsProductOnly
        {
            get => Decision == ImportProblemasTetelDontes.CsakTermektorzs;
            set
            {
                if (value)
                    Decision = ImportProblemasTetelDontes.CsakTermektorzs;
            }
        }

        public bool IsService
        {
            get => Decision == ImportProblemasTetelDontes.Szolgaltatas;
            set
            {
                if (value)
                    Decision = ImportProblemasTetelDontes.Szolgaltatas;
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
