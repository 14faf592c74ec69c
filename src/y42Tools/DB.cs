namespace y42Tools
{
    /// <summary>
    ///     Was alle yanis42-Programme über die yanis42-DB wissen müssen
    /// </summary>
    public static class DB
    {
        #region Anmeldung ..

        // Das Passwort der Logins y42_admin und y42_user; es steht in keiner Datei, nur hier..
        public static string Passwort { get; } = "y42-Zugang#DB";

        #endregion
    }
}
