namespace LELTAR.NAV;

/// <summary>Az Online Nyugta API környezete.</summary>
public enum NavNyugtaKornyezet
{
    /// <summary>
    /// Selects the test or production receipt address in NavNyugtaXmlKeszito.AlapCim.
    /// </summary>
    Teszt,
    Eles
}
