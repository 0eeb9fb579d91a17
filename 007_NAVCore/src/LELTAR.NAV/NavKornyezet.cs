namespace LELTAR.NAV;

/// <summary>A NAV-szolgáltatások környezete; a neve mappanevekben is megjelenik.</summary>
public enum NavKornyezet
{
    /// <summary>
    /// Member names appear in folder names, so renaming one changes those paths.
    /// </summary>
    Teszt,
    Eles
}
