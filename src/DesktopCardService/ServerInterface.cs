namespace DesktopCardService
{
	/// <summary>
	/// Protokół jednego zadania: ThreadClass łączy się, pobiera żądania, przetwarza je i odsyła
	/// odpowiedzi, dopóki połączenie jest aktywne.
	/// </summary>
	interface ServerInterface
	{
		string errorText { get; } // opis ostatniego błędu
		string GetInterfaceProtocolName(); // nazwa protokołu z linii poleceń
		bool Connect(); // połączenie z serwerem
		bool Disconnect(); // rozłączenie
		bool GetRequest(out string reqString); // pobranie żądania
		bool SendResponse(string respString); // wysłanie odpowiedzi
		bool IsConnected(); // sprawdzenie, czy połączenie aktywne
		bool ProcessRequest(string request, byte[] key, ref int iv, out string response, out string errorText); // przetworzenie żądania
	}
}
