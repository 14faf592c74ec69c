using System.Threading;

namespace y42Tools
{
    /// <summary>
    ///     Gemeinsame Dinge aller yanis42-Programme
    /// </summary>
    public static class Yanis42
    {
        #region Semaphore ..

        // Der Name gilt rechnerweit, damit alle yanis42-Programme dasselbe Semaphore benutzen..
        public const string SemaphoreName = "Global\\yanis42";

        // Hier bleibt das Semaphore liegen, solange das Programm läuft..
        static Semaphore semaphore;

        public static void HandleSemaphore ()
        {
            // Erzeugen oder, wenn ein anderes yanis42-Programm schneller war, öffnen..
            semaphore = new Semaphore (1, 1, SemaphoreName);
        }

        #endregion
    }
}
