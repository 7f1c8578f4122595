namespace Bradaza.Characters.R27
{
    // Phases of a native FX event (BradazaFxEventR316.phase, an int in the binding JSON), as
    // BradazaNativeFxPlayerR316 schedules them: 0 at cast, 1 at release, 2 on arrival/hit, 3 along a missile's flight.
    public static class BradazaFxPhaseR316 { public const int Cast = 0, Release = 1, Arrival = 2, Flight = 3; }
}
