/*
 * Holds every piece of interface text as a German and an English string under one key, and returns
 * the string for the current language. Get and Format look texts up by key. Translate and Reapply
 * work the other way round: through reverse tables, they map a text shown in the old language back
 * to its key and look the key up again. Reapply walks a whole WinForms control tree, including
 * tool strip items and combo box entries. HubStatus and WeatherName translate strings that arrive
 * from outside in a fixed form. The only mutable shared state is the current language, so callers
 * must keep the previous value, set Language, and then pass that old value to Reapply; if both are
 * equal, Reapply does nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace BelreTo
{
    /// <summary>
    /// Static text catalogue. All tables are filled once, during type initialization, and are only
    /// read afterwards; only the language field changes later.
    /// </summary>
    internal static class UiText
    {
        /// <summary>
        /// Current language code, always either "de" or "en" because the setter normalizes it. It
        /// is volatile, so a thread reading texts sees the latest value set by another thread.
        /// </summary>
        private static volatile string _language = "de";

        // Schlüssel, Deutsch, Englisch. Gleiche Texte einer Sprache haben auch in der anderen Sprache gleiche Texte,
        // damit Reapply und Translate eindeutig zurückübersetzen.
        private static readonly Dictionary<string, string[]> Texts = Build(
            // Hauptfenster, Werkzeugleisten, Statusleiste
            "appTitle", "SELVILOR External Map", "SELVILOR External Map",
            "layers", "Ebenen", "Layers",
            "monitor", "Monitor", "Monitor",
            "monitorName", "Monitor {0}{1} · {2}×{3}", "Monitor {0}{1} · {2}×{3}",
            "primary", " (Hauptmonitor)", " (primary)",
            "alwaysOnTop", "Vordergrund", "Always on top",
            "fullscreen", "Vollbild", "Fullscreen",
            "language", "Sprache", "Language",
            "connections", "Verbindungen", "Connections",
            "gameReadyToolbar", "Spiel: verbunden", "Game: connected",
            "gameMissingToolbar", "Spiel: keine Daten", "Game: no data",
            "lanOff", "LAN: aus", "LAN: off",
            "lanStarting", "LAN: startet …", "LAN: starting …",
            "lanOn", "LAN: aktiv", "LAN: on",
            "browserError", "LAN: Fehler", "LAN: error",
            "information", "Information", "Information",
            "hubPairedToolbar", "Hub: gekoppelt", "Hub: paired",
            "hubRejectedToolbar", "Hub: abgewiesen", "Hub: rejected",
            "helpTitle", "Hilfe", "Help",
            "resetView", "Ansicht zurücksetzen", "Reset view",
            "followOff", "Nicht folgen", "Don't follow",
            "followSelf", "Mir folgen", "Follow me",
            "followPlayer", "Folgen: {0}", "Follow: {0}",
            "bordersToggle", "Grenzen", "Borders",
            "fieldNumbers", "Feldnummern", "Field numbers",
            "farmlandNumbers", "Grundstücke", "Farmlands",
            "ownNumbersTop", "Nur eigene", "Own only",
            "poisToggle", "POIs", "POIs",
            "followMinimapPlus", "MinimapPlus folgen", "Follow MinimapPlus",
            "none", "Keine", "None",
            "helpers", "Helfer", "Helpers",
            "contracts", "Aufträge", "Contracts",
            "vehicleHud", "Fahrzeug-HUD", "Vehicle HUD",
            "fillUnitLabel", "Fülleinheit", "Fill unit",
            "displays", "Anzeigen", "Displays",
            "hostOpen", "Öffnen", "Open",
            "hostExit", "Beenden", "Exit",
            "chooseTelemetry", "Telemetrieordner des Spiels auswählen (…\\modSettings\\BelreTo)", "Select the game's telemetry folder (…\\modSettings\\BelreTo)",
            "waiting", "Warte auf Telemetrie aus dem Spiel …", "Waiting for telemetry from the game …",
            "waitingShort", "Warte auf Daten …", "Waiting for data …",
            "gameEnded", "Spielsitzung beendet – warte auf neue Telemetrie …", "Game session ended – waiting for new telemetry …",
            "mapLoading", "Kartenbild wird geladen …", "Loading map image …",
            "mapLoadFailed", "Kartenbild konnte nicht geladen werden", "Map image could not be loaded",
            "status", "{0} · {1:0} km/h · {2} Spieler · {3} Fahrzeuge{4}", "{0} · {1:0} km/h · {2} players · {3} vehicles{4}",
            "halted", " · angehalten", " · paused",
            "unexpectedError", "Ein unerwarteter Fehler ist aufgetreten. Details stehen im Protokoll.", "An unexpected error occurred. Details are in the log.",

            // Verbindungen (HubSettingsDialog)
            "connectionsTitle", "Verbindungen", "Connections",
            "connectionsIntro", "Verbinde die Karte mit dem Spiel und teile sie im lokalen Netzwerk oder über den WelriNex Hub.", "Connect the map to the game and share it on your local network or through the WelriNex Hub.",
            "gameConnection", "Spielverbindung", "Game connection",
            "gameConnectionDirection", "Die Telemetrie-Mod schreibt die Spieldaten in diesen Ordner, die App liest sie von dort.", "The telemetry mod writes the game data into this folder; the app reads it from there.",
            "gameTelemetryFolder", "Telemetrieordner", "Telemetry folder",
            "chooseGameFolder", "Ordner wählen …", "Choose folder …",
            "gameConnectionHint", "Standardordner: Dokumente\\My Games\\FarmingSimulator2025\\modSettings\\BelreTo. Wähle nur dann einen anderen Ordner, wenn dein Spiel woanders speichert.", "Default folder: Documents\\My Games\\FarmingSimulator2025\\modSettings\\BelreTo. Only choose another folder if your game stores its data elsewhere.",
            "gameReady", "Bereit", "Ready",
            "gameFolderMissing", "Keine Daten", "No data",
            "localNetwork", "Lokales Netzwerk", "Local network",
            "connectionInactive", "Inaktiv", "Inactive",
            "connectionActive", "Aktiv", "Active",
            "connectionLanEnable", "Im lokalen Netzwerk freigeben", "Share on local network",
            "localAddress", "Adresse", "Address",
            "copyAddress", "Adresse kopieren", "Copy address",
            "openBrowser", "Im Browser öffnen", "Open in browser",
            "lanInactive", "LAN-Freigabe ist ausgeschaltet", "LAN sharing is off",
            "addressCopied", "Kopiert ✓", "Copied ✓",
            "linkCopied", "Link kopiert ✓", "Link copied ✓",
            "notPaired", "Nicht gekoppelt", "Not paired",
            "pairingRejected", "Kopplung abgewiesen", "Pairing rejected",
            "connecting", "Verbinde …", "Connecting …",
            "paired", "Gekoppelt", "Paired",
            "pairedConnection", "Gekoppelte Verbindung", "Paired connection",
            "noPairedConnection", "Noch keine Verbindung gekoppelt", "No connection paired yet",
            "externalViewName", "Name im WelriNex Hub", "Name on WelriNex Hub",
            "publicLiveLink", "Öffentlicher Live-Link", "Public live link",
            "address", "Adresse", "Address",
            "createLiveLink", "Live-Link erstellen", "Create live link",
            "copy", "Kopieren", "Copy",
            "open", "Öffnen", "Open",
            "revoke", "Widerrufen", "Revoke",
            "managePairing", "Kopplung verwalten", "Manage pairing",
            "pairingCode", "Pairing-Code", "Pairing code",
            "connectionName", "Name der Verbindung", "Connection name",
            "addConnection", "Verbindung koppeln", "Pair connection",
            "reconnect", "Neu verbinden", "Reconnect",
            "pairAgain", "Erneut koppeln", "Pair again",
            "removePairing", "Kopplung entfernen", "Remove pairing",
            "pairingSecurity", "Deine Verbindung wird sicher auf diesem PC gespeichert.", "Your connection is stored securely on this PC.",
            "connectionClose", "Schließen", "Close",
            "loading", "Lädt …", "Loading …",
            "unreachable", "Nicht erreichbar", "Unreachable",
            "liveManageError", "Der Live-Link konnte nicht geändert werden: ", "The live link could not be changed: ",
            "noLiveLink", "Kein aktiver Live-Link", "No active live link",
            "revokeLiveConfirm", "Live-Link wirklich widerrufen? Wer den Link geöffnet hat, verliert sofort den Zugriff.", "Really revoke the live link? Everyone using the link loses access immediately.",
            "pairingRequired", "Bitte gib den Pairing-Code (mindestens 8 Zeichen) und einen Namen für die Verbindung ein.", "Please enter the pairing code (at least 8 characters) and a name for the connection.",
            "pairingKeyVerify", "Der Verbindungsschlüssel konnte nicht geschützt werden.", "The connection key could not be protected.",
            "pairingKeySaveVerify", "Der gespeicherte Verbindungsschlüssel konnte nicht bestätigt werden.", "The stored connection key could not be verified.",
            "pairingSuccess", "Die Verbindung mit dem WelriNex Hub ist gekoppelt.", "The connection to the WelriNex Hub is paired.",
            "pairingSaveError", "Die Kopplung konnte nicht sicher auf diesem PC gespeichert werden. Die bisherige Verbindung bleibt unverändert.", "The pairing could not be stored securely on this PC. The previous connection is unchanged.",
            "pairingFailedDetail", "Kopplung fehlgeschlagen: ", "Pairing failed: ",
            "pairingFailed", "Kopplung fehlgeschlagen.", "Pairing failed.",
            "hubUnavailable", "WelriNex Hub nicht erreichbar. Bitte prüfe die Internetverbindung.", "WelriNex Hub unreachable. Please check your internet connection.",
            "hubCodeRejected", "Der Pairing-Code wurde vom WelriNex Hub abgewiesen.", "The pairing code was rejected by the WelriNex Hub.",
            "hubServerError", "Der WelriNex Hub hat einen Serverfehler gemeldet.", "The WelriNex Hub reported a server error.",
            "hubInvalidPairReply", "Der WelriNex Hub hat eine ungültige Pairing-Antwort geliefert.", "The WelriNex Hub returned an invalid pairing response.",
            "httpStatus", "\r\nHTTP-Status: ", "\r\nHTTP status: ",
            "hubMessage", "\r\nMeldung des Hubs: ", "\r\nHub message: ",
            "removePairingConfirm", "Gespeicherte Kopplung wirklich entfernen? Die Hub-Verbindung und der öffentliche Live-Link werden getrennt. Die Verbindung kann später mit einem neuen Pairing-Code erneut eingerichtet werden.", "Really remove the stored pairing? The hub connection and the public live link will be disconnected. You can set up the connection again later with a new pairing code.",
            "removeLiveWarning", "\r\n\r\nDer aktive Live-Link wird dabei sofort ungültig.", "\r\n\r\nThe active live link will stop working immediately.",
            "disconnectError", "Die Kopplung konnte nicht entfernt werden: ", "The pairing could not be removed: ",
            "copyFailed", "Kopieren fehlgeschlagen: ", "Copying failed: ",
            "browserOpenError", "Browser konnte nicht geöffnet werden: ", "The browser could not be opened: ",

            // Hilfe
            "helpClose", "Schließen", "Close",
            "helpWebsite", "Website öffnen", "Open website",
            "helpGettingStarted", "Erste Schritte", "Getting started",
            "helpLocal", "Lokales Netzwerk", "Local network",
            "helpHub", "WelriNex Hub", "WelriNex Hub",
            "helpLiveLink", "Live-Link", "Live link",
            "helpDedi", "Dedicated Server", "Dedicated server",
            "helpAbout", "Über", "About",
            "helpGettingStartedText",
                "1. Kopiere die Telemetrie-Mod in deinen Mods-Ordner (Dokumente\\My Games\\FarmingSimulator2025\\mods).\n2. Aktiviere die Mod im Spielstand und lade ihn.\n3. Starte danach SELVILOR External Map. Der Telemetrieordner wird automatisch gefunden. Falls nicht, öffne „Verbindungen“ und klicke auf „Ordner wählen …“.",
                "1. Copy the telemetry mod into your mods folder (Documents\\My Games\\FarmingSimulator2025\\mods).\n2. Activate the mod in your savegame and load it.\n3. Then start SELVILOR External Map. The telemetry folder is found automatically. If not, open “Connections” and click “Choose folder …”.",
            "helpHud", "Fahrzeug-HUD", "Vehicle HUD",
            "helpHudText",
                "Schalte das HUD unter „Anzeigen“ → „Fahrzeug-HUD“ ein. Es zeigt für dein Fahrzeug Tempo, Gang, Kraftstoff, Zustand, Füllstände und angehängte Geräte. Die Einheit der Füllstände (L, m³, kg, t) wählst du in der Kartenleiste. Ziehe das HUD mit der Maus an eine andere Stelle; per Rechtsklick änderst du Größe und Hintergrund.",
                "Turn the HUD on under “Displays” → “Vehicle HUD”. It shows speed, gear, fuel, condition, fill levels and attached implements of your vehicle. Choose the fill unit (L, m³, kg, t) in the map toolbar. Drag the HUD with the mouse to move it; right-click to change its size and background.",
            "helpProperties", "Felder und Grundstücke", "Fields and farmlands",
            "helpPropertiesText",
                "„Grenzen“, „Feldnummern“ und „Grundstücke“ in der Kartenleiste blenden Feldgrenzen, Feldnummern und Grundstücksnummern ein. „Nur eigene“ beschränkt die Nummern auf dein Eigentum. Fährst du mit der Maus über ein Feld, siehst du Nummer, Fläche, Frucht, Wachstum und einen laufenden Auftrag.",
                "“Borders”, “Field numbers” and “Farmlands” in the map toolbar show field borders, field numbers and farmland numbers. “Own only” limits the numbers to your property. Hover over a field to see its number, area, crop, growth and any running contract.",
            "helpMarkers", "Kartenmarkierungen", "Map markers",
            "helpMarkersText",
                "Die Karte zeigt dich, andere Spieler und Fahrzeuge. Unter „Ebenen“ → „Kartenmarkierungen“ blendest du sie einzeln aus und filterst nach Höfen und Typen (fahrbare Fahrzeuge, Geräte und Anhänger).",
                "The map shows you, other players and vehicles. Under “Layers” → “Map markers” you can hide each of them and filter them by farm and type (drivable vehicles, implements and trailers).",
            "helpBales", "Ballen", "Bales",
            "helpBalesText",
                "Ballen erscheinen als eigene Markierungen. Fährst du mit der Maus darüber, siehst du Art, Inhalt, Füllstand und Größe. Unter „Ebenen“ → „Ballen“ filterst du nach Höfen.",
                "Bales appear as markers of their own. Hover over one to see its type, content, fill level and size. Under “Layers” → “Bales” you can filter them by farm.",
            "helpPois", "POIs", "POIs",
            "helpPoisText",
                "POIs sind Tierhaltungen, Verkaufsstellen, Produktionen, Einkaufsstellen und sonstige Orte. Unter „Ebenen“ → „POIs“ wählst du Kategorien und Höfe.",
                "POIs are husbandries, selling points, productions, purchase points and other places. Under “Layers” → “POIs” you choose categories and farms.",
            "helpFollow", "Folgen", "Follow",
            "helpFollowText",
                "In der Folgen-Auswahl der Kartenleiste wählst du „Mir folgen“, einen anderen Spieler oder ein Fahrzeug; die Karte behält es dann im Blick. „Nicht folgen“ beendet das.",
                "In the follow box of the map toolbar choose “Follow me”, another player or a vehicle; the map then keeps it in view. “Don't follow” stops this.",
            "helpGps", "GPS", "GPS",
            "helpGpsText",
                "Das Kästchen „GPS“ zeichnet die Spurlinien deines Fahrzeugs auf die Karte.",
                "The “GPS” box draws the guidance lines of your vehicle on the map.",
            "helpLocalText",
                "Unter „Verbindungen“ → „Lokales Netzwerk“ gibst du die Karte für Tablets, Handys und andere PCs frei. Kopiere die Adresse oder scanne den QR-Code; das Gerät muss im selben Netzwerk sein. Die Freigabe bleibt in deinem lokalen Netzwerk.",
                "Under “Connections” → “Local network” you can share the map with tablets, phones and other PCs. Copy the address or scan the QR code; the device must be on the same network. The sharing stays within your local network.",
            "helpHubText",
                "Erstelle im WelriNex Hub einen Pairing-Code. Öffne „Verbindungen“ → „Kopplung verwalten“, gib den Code und einen Namen für die Verbindung ein und klicke auf „Verbindung koppeln“. Die Verbindung wird sicher auf diesem PC gespeichert; mit „Kopplung entfernen“ löst du sie jederzeit.",
                "Create a pairing code on the WelriNex Hub. Open “Connections” → “Manage pairing”, enter the code and a name for the connection and click “Pair connection”. The connection is stored securely on this PC; “Remove pairing” removes it at any time.",
            "helpLiveLinkText",
                "Ist die App gekoppelt, erstellt „Live-Link erstellen“ einen öffentlichen Link zu deiner Karte. Du kannst ihn kopieren, öffnen oder widerrufen. Der Spielername für Zuschauer steht unter „Name im WelriNex Hub“. Nach dem Widerrufen verliert jeder mit dem Link sofort den Zugriff.",
                "Once the app is paired, “Create live link” makes a public link to your map. You can copy, open or revoke it. The player name shown to viewers is set under “Name on WelriNex Hub”. After revoking, everyone with the link loses access immediately.",
            "helpDediText",
                "Für einen Dedicated Server startest du die App mit --dedi-host; erkennt sie Telemetrie eines Dedicated Servers, wechselt sie von selbst in diesen Modus. Beim Schließen geht das Fenster dann in den Infobereich. Dort holst du es mit „Öffnen“ zurück und beendest die App mit „Beenden“. Mit --dedi-host ist die LAN-Freigabe eingeschaltet.",
                "For a dedicated server, start the app with --dedi-host; when it sees telemetry from a dedicated server, it switches to this mode by itself. Closing the window then hides it in the notification area. Use “Open” there to bring it back and “Exit” to quit the app. With --dedi-host, LAN sharing is switched on.",
            "helpAboutText",
                "SELVILOR External Map zeigt die Karte deines Spielstands aus Farming Simulator 25 in einem eigenen Fenster, zum Beispiel auf einem zweiten Monitor. Die Daten liefert die Telemetrie-Mod aus dem Spiel.",
                "SELVILOR External Map shows the map of your Farming Simulator 25 savegame in a window of its own, for example on a second monitor. The data comes from the telemetry mod in the game.",
            "helpVersion", "Version {0}", "Version {0}",
            "helpGameCredit", "Farming Simulator ist eine Marke der GIANTS Software GmbH. Diese App ist kein offizielles Produkt von GIANTS.", "Farming Simulator is a trademark of GIANTS Software GmbH. This app is not an official GIANTS product.",

            // Erststart
            "welcomeTitle", "Willkommen bei SELVILOR External Map", "Welcome to SELVILOR External Map",
            "welcomeInstall", "1. Mod installieren", "1. Install the mod",
            "welcomeInstallText", "Kopiere die Telemetrie-Mod in deinen Mods-Ordner.", "Copy the telemetry mod into your mods folder.",
            "welcomeGame", "2. Spiel starten", "2. Start the game",
            "welcomeGameText", "Aktiviere die Mod im Spielstand und lade ihn.", "Activate the mod in your savegame and load it.",
            "welcomeApp", "3. Karte verbinden", "3. Connect the map",
            "welcomeAppText", "Die Karte findet den Telemetrieordner automatisch. Falls nicht, öffne „Verbindungen“ und klicke auf „Ordner wählen …“.", "The map finds the telemetry folder automatically. If not, open “Connections” and click “Choose folder …”.",
            "welcomeLocal", "Im lokalen Netzwerk teilen", "Share on your local network",
            "welcomeLocalText", "Unter „Verbindungen“ kannst du die Karte für Tablets und Handys im selben Netzwerk freigeben.", "Under “Connections” you can share the map with tablets and phones on the same network.",
            "welcomeHub", "WelriNex Hub und Live-Link", "WelriNex Hub and live link",
            "welcomeHubText", "Koppele die App mit dem WelriNex Hub, um einen öffentlichen Live-Link zu erstellen.", "Pair the app with the WelriNex Hub to create a public live link.",
            "welcomeHide", "Beim nächsten Start nicht mehr anzeigen", "Don't show this again",
            "welcomeStart", "Los geht's", "Get started",
            "welcomeHelp", "Hilfe öffnen", "Open help",

            // Ebenenleiste und Filter
            "markerGroup", "Kartenmarkierungen", "Map markers",
            "balesGroup", "Ballen", "Bales",
            "poisGroup", "POIs", "POIs",
            "filterProperties", "Grundstücke", "Farmlands",
            "layersGroup", "Ebenen", "Layers",
            "ownPlayer", "Eigener Spieler", "Own player",
            "otherPlayers", "Andere Spieler", "Other players",
            "filterPlayers", "Spieler", "Players",
            "vehicles", "Fahrzeuge", "Vehicles",
            "enterableVehicles", "Fahrbare Fahrzeuge", "Drivable vehicles",
            "nonEnterableVehicles", "Geräte und Anhänger", "Implements and trailers",
            "fieldBorders", "Feldgrenzen", "Field borders",
            "ownNumbers", "Nur mein Eigentum", "Only my property",
            "showBales", "Ballen anzeigen", "Show bales",
            "allBales", "Alle Ballen", "All bales",
            "ownBales", "Nur eigene Ballen", "Own bales only",
            "husbandries", "Tierhaltungen", "Husbandries",
            "selling", "Verkaufsstellen", "Selling points",
            "productions", "Produktionen", "Productions",
            "purchase", "Einkauf", "Purchase points",
            "otherPois", "Sonstige", "Other",
            "poiMode", "POI-Besitz", "POI ownership",
            "poiRelevant", "Eigene und öffentliche", "Own and public",
            "poiOwn", "Nur eigene", "Own only",
            "poiAll", "Alle", "All",
            "vanilla", "Vanilla", "Vanilla",
            "precisionFarming", "Precision Farming", "Precision Farming",
            "colourBlind", "Farbenblind-Modus", "Colour-blind mode",
            "quality", "Qualität", "Quality",
            "normal512", "Normal (512)", "Normal (512)",
            "medium1024", "Mittel (1024)", "Medium (1024)",
            "high2048", "Hoch (2048)", "High (2048)",
            "opacity", "Deckkraft: {0} %", "Opacity: {0} %",
            "all", "Alle", "All",
            "layerWaiting", "Warte auf Ebenendaten …", "Waiting for layer data …",
            "layerNone", "Keine Ebene ausgewählt", "No layer selected",
            "layerRequested", "Ebene angefordert …", "Layer requested …",
            "layerFileWait", "Anforderungsdatei belegt – neuer Versuch …", "Request file busy – retrying …",
            "layerNoWrite", "Keine Schreibrechte im Telemetrieordner", "No write access to the telemetry folder",
            "layerReadFailed", "Ebene konnte nicht gelesen werden", "Layer could not be read",
            "layerRejected", "Ebene wurde vom Spiel abgelehnt", "Layer was rejected by the game",
            "layerCurrent", "Aktualisiert um {0}", "Updated at {0}",
            "filterAll", "Alle", "All",
            "filterOwn", "Nur eigene", "Own only",
            "filterEmpty", "Keine Einträge", "No entries",
            "filterPlayerFarms", "Höfe", "Farms",
            "filterVehicleFarms", "Höfe", "Farms",
            "filterFarms", "Höfe", "Farms",
            "filterTypes", "Typen", "Types",
            "filterCategories", "Kategorien", "Categories",
            "filterAllFarms", "Alle Höfe", "All farms",
            "filterFarmCount", "{0} Höfe", "{0} farms",
            "filterAllTypes", "Alle Typen", "All types",
            "filterTypeCount", "{0} Typen", "{0} types",
            "filterAllCategories", "Alle Kategorien", "All categories",
            "filterCategoryCount", "{0} Kategorien", "{0} categories",
            "farmOwn", "Eigener Hof ({0})", "Own farm ({0})",
            "farmId", "Hof {0}", "Farm {0}",
            "farmNone", "Ohne Hof", "No farm",

            // Karte: leerer Zustand, Hover, Wetter
            "emptyDetail", "Starte das Spiel mit aktivierter Telemetrie-Mod und lade einen Spielstand.", "Start the game with the telemetry mod enabled and load a savegame.",
            "stale", "Keine aktuellen Daten – letzter Stand wird angezeigt", "No current data – showing last known state",
            "vehicle", "Fahrzeug", "Vehicle",
            "you", "Du", "You",
            "field", "Feld {0}", "Field {0}",
            "area", "Fläche: {0} ha", "Area: {0} ha",
            "fruit", "Frucht: {0}", "Crop: {0}",
            "groundState", "Bodenzustand: {0}", "Ground: {0}",
            "growth", "Wachstum: {0}", "Growth: {0}",
            "mission", "Auftrag: {0}", "Contract: {0}",
            "missionStatus", "Status: {0}", "Status: {0}",
            "progress", "Fortschritt: {0} %", "Progress: {0} %",
            "reward", "Belohnung: {0}", "Reward: {0}",
            "roundBale", "Rundballen", "Round bale",
            "squareBale", "Quaderballen", "Square bale",
            "fillType", "Inhalt: {0}", "Content: {0}",
            "fillLevel", "Füllstand: {0} / {1} l", "Fill level: {0} / {1} l",
            "roundSize", "Durchmesser {0} m · Breite {1} m", "Diameter {0} m · width {1} m",
            "squareSize", "{0} × {1} × {2} m (B × H × L)", "{0} × {1} × {2} m (W × H × L)",
            "year", "Jahr {0}", "Year {0}",

            // Helfer- und Auftragsanzeige
            "helpersWaiting", "Warte auf Helferdaten …", "Waiting for helper data …",
            "helpersOldMod", "Benötigt eine neuere Telemetrie-Mod", "Requires a newer telemetry mod",
            "helpersUnavailable", "Daten nicht verfügbar", "Data unavailable",
            "helpersNone", "Keine aktiven Helfer", "No active helpers",
            "hudFuel", "Kraftstoff", "Fuel",

            // Fahrzeug-HUD
            "hudMassMissing", "Massedaten fehlen", "Mass data unavailable",
            "hudActive", "Aktiv", "Active",
            "hudReady", "Bereit", "Ready",
            "hudInactive", "Inaktiv", "Inactive",
            "hudCruise", "Tempomat", "Cruise control",
            "hudHours", "Betriebsstunden", "Operating hours",
            "hudOn", "Ein", "On",
            "hudOff", "Aus", "Off",
            "hudLowered", "Abgesenkt", "Lowered",
            "hudRaised", "Angehoben", "Raised",
            "hudBales", "Ballen", "Bales",
            "hudWidth", "Arbeitsbreite", "Working width",
            "hudWrapping", "Wickeln", "Wrapping",
            "hudBunker", "Bunker", "Bunker",
            "hudBale", "Ballenkammer", "Bale chamber",
            "hudYarder", "Seilkran", "Yarder",
            "hudLoaded", "beladen", "loaded",
            "hudFollowingYou", "folgt dir", "following you",

            // Frühere Bedienelemente, die es nicht mehr geben darf (Selbsttests prüfen ihr Fehlen)
            "hostTelemetryPath", "Telemetriepfad des Hosts", "Host telemetry path",
            "hostBind", "Bind-Adresse", "Bind address",
            "lanPort", "LAN-Port", "LAN port",
            "hostMode", "Hostmodus", "Host mode",
            "telemetryFolder", "Telemetrieordner …", "Telemetry folder …",
            "refresh", "Aktualisieren", "Refresh",
            "autoRefresh", "Automatisch aktualisieren", "Auto refresh");

        /// <summary>
        /// Reverse lookup from display text to key: index 0 holds the German texts and index 1 the
        /// English texts. It must stay declared below Texts, because static initializers run in
        /// textual order and ReverseOf would otherwise see Texts as null and fail the type
        /// initializer. When several keys share one text, whichever key is met first wins. By the
        /// rule in the table comment, any of them leads to the same text in the other language, for
        /// example "Alle" for poiAll, all and filterAll, which all give "All".
        /// </summary>
        private static readonly Dictionary<string, string>[] Reverse = { ReverseOf(0), ReverseOf(1) };

        /// <summary>
        /// German hub status strings mapped to English, read only by HubStatus. These texts are not
        /// part of Texts, so Translate and Reapply do not see them.
        /// </summary>
        private static readonly Dictionary<string, string> HubStatusEnglish = new Dictionary<string, string>
        {
            { "Nicht verbunden", "Not connected" },
            { "Gekoppelt", "Paired" },
            { "Kopplung abgewiesen", "Pairing rejected" },
            { "Gekoppelt · vom Hub getrennt", "Paired · disconnected by the hub" },
            { "Gekoppelt · warte auf Telemetrie", "Paired · waiting for telemetry" },
            { "Verbinde...", "Connecting..." },
            { "Hub nicht erreichbar", "Hub unreachable" },
            { "Liveverbindung unterbrochen", "Live connection interrupted" }
        };

        // FS25-Wettertypen
        private static readonly Dictionary<string, string[]> Weather = Build(
            "SUN", "Sonnig", "Sunny",
            "PARTIALLY_CLOUDY", "Teilweise bewölkt", "Partly cloudy",
            "CLOUDY", "Bewölkt", "Cloudy",
            "RAIN", "Regen", "Rain",
            "SNOW", "Schnee", "Snow",
            "HAIL", "Hagel", "Hail",
            "THUNDER", "Gewitter", "Thunderstorm",
            "TWISTER", "Tornado", "Twister",
            "FOG", "Nebel", "Fog");

        /// <summary>
        /// Current interface language, "de" or "en".
        /// </summary>
        public static string Language
        {
            // Returns the normalized code, never null.
            get { return _language; }
            // Any value other than exactly "en" falls back to German, including null, "EN" and
            // "en-US". Changing it does not update anything already shown; Reapply has to be
            // called with the previous value for that.
            set { _language = value == "en" ? "en" : "de"; }
        }

        /// <summary>
        /// Returns the text for a key in the current language.
        /// </summary>
        public static string Get(string key)
        {
            // A null key yields an empty string, so callers can assign the result straight to a
            // Text property.
            if (key == null) return "";
            string[] texts;
            // An unknown key is returned unchanged, so a missing entry shows up as its key on
            // screen instead of throwing. The key lookup is ordinal, so it is case-sensitive.
            return Texts.TryGetValue(key, out texts) ? texts[Index(_language)] : key;
        }

        /// <summary>
        /// Looks up the template for the key and fills in its placeholders.
        /// </summary>
        public static string Format(string key, params object[] args)
        {
            // The template comes from Get, so an unknown key becomes the template itself.
            string template = Get(key);
            // Numbers are formatted with the thread's current culture, not the interface language,
            // so decimal separators follow the system settings. For example, {1:0} in "status"
            // turns 12.6 into "13". If an explicit null array is passed, it becomes an empty
            // array. If the template needs more arguments than were given, as with "field" and no
            // arguments, FormatException is caught and the raw template "Feld {0}" is returned.
            try { return string.Format(CultureInfo.CurrentCulture, template, args ?? new object[0]); }
            catch (FormatException) { return template; }
        }

        // Übersetzt einen Text, der in "language" erzeugt wurde, in die aktuelle Sprache; Namen bleiben unverändert.
        public static string Translate(string text, string language)
        {
            // Null becomes an empty string, matching Get.
            if (text == null) return "";
            // Because && binds tighter than ||, the text is returned unchanged when the source
            // language is unknown, or when it already equals the current language.
            if (language != "de" && language != "en" || language == _language) return text;
            string key;
            // Only whole texts that match a table entry are translated. For example, with English
            // active, "Nicht folgen" from "de" maps to followOff and gives "Don't follow".
            // Formatted output such as "Feld 12", player names and vehicle names find no entry and
            // are returned as they are.
            return Reverse[Index(language)].TryGetValue(text, out key) ? Get(key) : text;
        }

        // Stellt nach einem Sprachwechsel alle Texte um, die einem Schlüssel der alten Sprache entsprechen.
        public static void Reapply(Control root, string oldLanguage)
        {
            // Returns without work for a null root, an unknown old language, or an old language
            // that equals the current one. Because of this, Language must already be set to the
            // new value before this call. Control properties are set directly, so the call belongs
            // on the thread that owns the controls.
            if (root == null || oldLanguage != "de" && oldLanguage != "en" || oldLanguage == _language) return;
            // The reverse table of the old language turns each visible text back into its key.
            ReapplyControl(root, Reverse[Index(oldLanguage)], oldLanguage);
        }

        /// <summary>
        /// Translates a hub status string that is always produced in German.
        /// </summary>
        public static string HubStatus(string status)
        {
            // Null and empty both become an empty string.
            if (string.IsNullOrEmpty(status)) return "";
            // German statuses are already in their final form, so nothing is done unless English
            // is active.
            if (_language != "en") return status;
            string english;
            // Whole-string match, for example "Gekoppelt · warte auf Telemetrie" gives "Paired ·
            // waiting for telemetry".
            if (HubStatusEnglish.TryGetValue(status, out english)) return english;
            // Error statuses carry a German prefix before a detail. The ordinal comparison keeps
            // the match exact and independent of culture.
            if (status.StartsWith("Fehler: ", StringComparison.Ordinal))
            {
                // 8 is the length of "Fehler: ", colon and space included, so detail is everything
                // after the prefix.
                string detail = status.Substring(8);
                // "Fehler: Hub nicht erreichbar" gives "Error: Hub unreachable". A detail that is
                // not in the table is kept untranslated, for example "Fehler: Timeout" gives
                // "Error: Timeout".
                return "Error: " + (HubStatusEnglish.TryGetValue(detail, out english) ? english : detail);
            }
            // Statuses that are unknown and have no prefix pass through in German.
            return status;
        }

        /// <summary>
        /// Maps a weather type code to a localized name.
        /// </summary>
        public static string WeatherName(string weatherType)
        {
            // Null or empty gives an empty string.
            if (string.IsNullOrEmpty(weatherType)) return "";
            string[] texts;
            // Surrounding spaces are removed and the code is upper-cased with the invariant
            // culture before the lookup, so " rain " finds RAIN and gives "Regen" or "Rain". An
            // unknown type returns the original input, untrimmed.
            return Weather.TryGetValue(weatherType.Trim().ToUpperInvariant(), out texts) ? texts[Index(_language)] : weatherType;
        }

        /// <summary>
        /// Column index into the two-element text arrays.
        /// </summary>
        private static int Index(string language)
        {
            // Only "en" selects the English column; every other value, null included, selects
            // German.
            return language == "en" ? 1 : 0;
        }

        /// <summary>
        /// Turns a flat list of key, German, English triples into a dictionary.
        /// </summary>
        private static Dictionary<string, string[]> Build(params string[] triples)
        {
            // The ordinal comparer makes keys case-sensitive and independent of culture.
            Dictionary<string, string[]> result = new Dictionary<string, string[]>(StringComparer.Ordinal);
            // The condition i + 2 < Length drops an incomplete last group: with 7 strings, i = 0
            // and 3 are read, and i = 6 stops because 8 < 7 is false. A key that occurs twice
            // makes Add throw, which fails the class's type initializer and with it every later
            // use of UiText.
            for (int i = 0; i + 2 < triples.Length; i += 3) result.Add(triples[i], new[] { triples[i + 1], triples[i + 2] });
            return result;
        }

        /// <summary>
        /// Builds the text-to-key table for one language column of Texts.
        /// </summary>
        private static Dictionary<string, string> ReverseOf(int language)
        {
            // Ordinal matching means a text only counts when it is identical in case, spacing and
            // special characters such as "…" or "✓".
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            // For duplicate texts, the first key enumerated is kept and later ones are skipped,
            // instead of Add throwing.
            foreach (KeyValuePair<string, string[]> entry in Texts)
                if (!result.ContainsKey(entry.Value[language])) result.Add(entry.Value[language], entry.Key);
            return result;
        }

        /// <summary>
        /// Maps one text from the old language to the current language through the given reverse
        /// table; returns the input when nothing matches.
        /// </summary>
        private static string Swap(string text, Dictionary<string, string> previous)
        {
            // Null and empty are returned as they are. ReapplyControl relies on this for
            // non-string combo box items and for unset accessible names.
            if (string.IsNullOrEmpty(text)) return text;
            string key;
            // A whole-text match is looked up again by key in the current language.
            if (previous.TryGetValue(text, out key)) return Get(key);
            // Gruppenköpfe der Ebenenleiste: "▼ " oder "▶ " vor dem Text
            if (text.Length > 2 && (text.StartsWith("▼ ", StringComparison.Ordinal) || text.StartsWith("▶ ", StringComparison.Ordinal))
                && previous.TryGetValue(text.Substring(2), out key)) return text.Substring(0, 2) + Get(key);
            // Texts that are not from the table, such as names, addresses or already formatted
            // values, stay as they are.
            return text;
        }

        /// <summary>
        /// Translates one control and then everything below it, depth first.
        /// </summary>
        private static void ReapplyControl(Control control, Dictionary<string, string> previous, string oldLanguage)
        {
            // Disposed controls are skipped, because setting their properties could fail.
            if (control == null || control.IsDisposed) return;
            // Combo boxes are handled through their entries, not their Text, because the displayed
            // text follows the selected entry.
            ComboBox combo = control as ComboBox;
            if (combo != null)
            {
                // Nur reine Textelemente; Objektelemente übersetzen sich selbst über ToString.
                int selected = combo.SelectedIndex;
                // Each entry is replaced in place, so the order and count of entries stay the
                // same.
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    // Non-string entries give null here; Swap returns null for them and the check
                    // below leaves them alone.
                    string item = combo.Items[i] as string;
                    string next = Swap(item, previous);
                    // Entries are only written back when the text changed, which avoids needless
                    // item updates.
                    if (item != null && next != item) combo.Items[i] = next;
                }
                // The index was captured before the loop and is restored if replacing entries
                // moved or cleared the selection. This keeps the same entry selected across the
                // language switch.
                if (combo.SelectedIndex != selected) combo.SelectedIndex = selected;
            }
            else if (!(control is TextBoxBase))
            {
                // Text boxes are excluded so that typed input, such as a connection name, stays
                // unchanged even if it equals a table text. Writing back only on change avoids
                // needless repaints and TextChanged events.
                string text = Swap(control.Text, previous);
                if (text != control.Text) control.Text = text;
            }
            // Accessible names are translated for every control, text boxes and combo boxes
            // included, so screen readers follow the new language too.
            string accessible = Swap(control.AccessibleName, previous);
            if (accessible != control.AccessibleName) control.AccessibleName = accessible;
            ToolStrip strip = control as ToolStrip;
            // Tool strip items are not child controls, so they need their own walk.
            if (strip != null) ReapplyItems(strip.Items, previous, oldLanguage);
            // The walk runs over a copy of the child collection, so changes to the collection
            // while texts are being set cannot break the enumeration.
            Control[] children = new Control[control.Controls.Count];
            control.Controls.CopyTo(children, 0);
            foreach (Control child in children) ReapplyControl(child, previous, oldLanguage);
            // Die Auswahllisten der Filter liegen in einem eigenen Popup außerhalb des Steuerelementbaums.
            FilterDropdown dropdown = control as FilterDropdown;
            // The old language code itself is passed on rather than the reverse table.
            if (dropdown != null) dropdown.ReapplyMenu(oldLanguage);
        }

        /// <summary>
        /// Translates tool strip items and, recursively, their drop-down items.
        /// </summary>
        private static void ReapplyItems(ToolStripItemCollection items, Dictionary<string, string> previous, string oldLanguage)
        {
            // The walk runs over a copy of the collection, for the same reason as with child
            // controls.
            ToolStripItem[] copy = new ToolStripItem[items.Count];
            items.CopyTo(copy, 0);
            foreach (ToolStripItem item in copy)
            {
                // Null and disposed items are skipped.
                if (item == null || item.IsDisposed) continue;
                ToolStripControlHost host = item as ToolStripControlHost;
                // Hosted controls, such as combo boxes placed in a tool strip, go through
                // ReapplyControl so that they get the combo box and text box rules. The host
                // item's own text is not touched.
                if (host != null)
                {
                    ReapplyControl(host.Control, previous, oldLanguage);
                    continue;
                }
                // Text, tool tip and accessible name are each translated on their own and written
                // back only when they changed.
                string text = Swap(item.Text, previous);
                if (text != item.Text) item.Text = text;
                string tip = Swap(item.ToolTipText, previous);
                if (tip != item.ToolTipText) item.ToolTipText = tip;
                string accessible = Swap(item.AccessibleName, previous);
                if (accessible != item.AccessibleName) item.AccessibleName = accessible;
                // HasDropDownItems is checked first because reading DropDownItems on an item
                // without a drop-down can create an empty one. Group headers with "▼ " or "▶ " in
                // these menus are handled in Swap.
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                if (dropDown != null && dropDown.HasDropDownItems) ReapplyItems(dropDown.DropDownItems, previous, oldLanguage);
            }
        }
    }
}
