/*
 * Localization holds the launcher's UI strings in memory and hands them out by key for the
 * selected language. LoadLocales fills a table of two locales, "ru" and "en", each mapping a
 * string key to display text. SetLocale picks the active locale from that table. GetLocalizedStr
 * resolves a key against the active locale. LocalizeUI walks a list of element, key and kind
 * triples and writes each resolved string into the matching WPF property. All state is static and
 * shared by every caller, so LoadLocales has to run before SetLocale and before any lookup for
 * either to see the real strings.
 */
using FenroTor.Data.Modules;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

public static class Localization
{
    /// <summary>
    /// Outer key is a locale code and inner key is a string id. It starts empty and is filled only
    /// by LoadLocales, so until then every lookup falls back to returning the key itself.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> _localizations = new Dictionary<string, Dictionary<string, string>>();
    /// <summary>
    /// Active locale used by every lookup. It is "ru" until SetLocale runs. SetLocale can only ever
    /// store a code present in _localizations or "en", so a lookup never sees an arbitrary code.
    /// </summary>
    private static string _selectedLocale = "ru";

    /// <summary>
    /// Binds one UI element to the string key it should display and to the kind of property that
    /// receives the text. Callers build a list of these and pass it to LocalizeUI. The key and kind
    /// are fixed at construction, while Element stays a public field that can be reassigned.
    /// </summary>
    public struct LocalizedItem
    {
        public UIElement Element;
        /// <summary>
        /// Holds the lookup key, not the translated text. LocalizeUI resolves it through
        /// GetLocalizedStr every time, so rerunning LocalizeUI after a SetLocale call picks up the
        /// new language.
        /// </summary>
        private readonly string LocalizedStr;
        /// <summary>
        /// Decides which property LocalizeUI writes, independent of the element's actual runtime
        /// type.
        /// </summary>
        private readonly UIType UIType;

        public LocalizedItem(UIElement p_UIElement, string p_LocalizedStr, UIType p_UIType)
        {
            Element = p_UIElement;
            LocalizedStr = p_LocalizedStr;
            UIType = p_UIType;
        }

        public UIType GetUIType()
        {
            return UIType;
        }

        public string GetLocalizedStr()
        {
            return LocalizedStr;
        }
    }

    /// <summary>
    /// Each member selects one assignment branch in LocalizeUI: Content for buttons, combo box
    /// items and labels, Text for text blocks, and the attached ToolTip for any element.
    /// </summary>
    public enum UIType
    {
        UIButton,
        UITooltip,
        UIComboBoxItem,
        UILabel,
        UITextBlock
    }

    /// <summary>
    /// Builds the whole string table in memory. Assigning through the indexer replaces an existing
    /// locale, so a second call rebuilds the same dictionaries instead of failing. Inside each
    /// initializer, entries go through Add, so a key repeated within one locale block throws
    /// ArgumentException and the load stops partway.
    /// </summary>
    public static void LoadLocales()
    {
        Logger.Instance.Log(new LogMessage(LogTypes.Debug, "Localizator. Loading locales...", true));

        // Russian table. Values that contain {0} or {1}, such as "LoaderUpdateAvailable" or
        // "CdmNoSpace", are composite format strings. GetLocalizedStr returns them unformatted, so
        // the caller has to supply the arguments.
        _localizations["ru"] = new Dictionary<string, string>
        {
            // Loader
            { "LoaderStartingStr", "Запуск..." },
            { "LoaderCacheInitStr", "Кэширование данных..." },
            { "LoaderVersionCheck", "Проверка обновлений..." },
            { "LoaderUpdateTitle", "Обновление" },
            { "LoaderUpdateAvailable", "Доступна новая версия лаунчера!\n\nТекущая: {0}\nНовая: {1}\n\nОбновить сейчас?" },
            { "LoaderUpdating", "Обновление лаунчера..." },

            // MessageBox
            { "MsgBoxTitleWarning", "Внимание!" },
            { "MsgBoxTitleClient", "Клиент" },
            { "MsgBoxTitleError", "Ошибка" },
            { "MsgBoxTitleDelete", "Удаление клиента" },
            { "MsgBoxClientNotFound", "Клиент не найден в выбранной папке.\nКакой клиент вы хотите скачать?\n\nОптимальный — позволит начать игру с постепенной догрузкой основного контента. Весит около 16 ГБ.\nМаксимальный — позволит комфортно начать игру без постепенных догрузок основного контента." },
            { "MsgBoxClientNotFoundFullOnly", "Клиент не найден в выбранной папке.\nСкачать полный клиент?" },
            { "MsgBoxClientNotFoundCdnOnly", "Клиент не найден в выбранной папке.\nСкачать клиент? Это около 16 ГБ." },
            { "MsgBoxSubfolderError", "Не удалось создать папку:" },
            { "MsgBoxDeleteConfirm", "Вы уверены, что хотите удалить клиент?\n\nЭто действие нельзя отменить." },
            { "AnswerYes", "Да" },
            { "AnswerNo", "Нет" },
            { "AnswerCancel", "Отменить" },
            { "AnswerOK", "Ок" },
            { "AnswerFull", "Максимальный" },

            // Global settings
            { "GsTitleText", "НАСТРОЙКИ ЛАУНЧЕРА" },
            { "GsSectionDownload", "ЗАГРУЗКА" },
            { "GsLabelMaxSpeed", "Макс. скорость загрузки (КБ/с, 0 = без ограничений)" },
            { "GsSectionLogger", "ЛОГГЕР" },
            { "GsLabelLoggerEnabled", "Вести журнал работы" },
            { "GsLabelLoggerInterval", "Интервал сохранения" },
            { "GsSectionLocalization", "ЛОКАЛИЗАЦИЯ" },
            { "GsLabelLanguage", "Язык лаунчера" },
            { "GsBtnCancel", "Отмена" },
            { "GsBtnSave", "Сохранить" },

            // Exec picker
            { "EpSubtitle", "Найдено несколько исполняемых файлов. Выберите версию:" },
            { "EpBtnCancel", "Отмена" },
            { "EpBtnSelect", "Выбрать" },

            // Main window data fill
            { "MwClientVersion", "Версия клиента: " },
            { "MwAccountLink", "Личный кабинет" },
            { "MwSelectFolder", "Выбрать папку клиента" },
            { "MwNewsTitle", "НОВОСТИ" },
            { "MwBtnOptions", "Опции" },
            { "MwBtnPlay", "ИГРАТЬ" },
            { "MwOptTitle", "НАСТРОЙКИ" },
            { "MwOptClientPath", "Путь к клиенту" },
            { "MwOptBrowse", "Обзор..." },
            { "MwOptClientLang", "Язык клиента" },
            { "MwOptService", "Обслуживание" },
            { "MwOptDeleteClient", "Удалить клиент" },
            { "MwOptClose", "Закрыть" },
			{ "MwOnlineText", "В сети: " },
			{ "MwSvcBtnClearCache", "Очистить кэш" },
			{ "MwSvcBtnFix114", "Исправить ошибку 114" },
			{ "MwSvcBtnCheckClient", "Проверить клиент" },
			{ "DmStatusDownloading", "Загрузка..." },
            { "DmStatusExtracting", "Распаковка..." },
            { "DmStatusDone", "Готово!" },
            { "DmStatusCancelled", "Отменено" },
            { "DmStatusError", "Ошибка загрузки" },
            { "DmStatusStarting", "Подготовка..." },
            { "DmStatusResolving", "Получение адреса загрузки..." },
            { "MwBtnCancel", "ОТМЕНА" },
            { "TdmStatusStarting", "Подготовка..." },
            { "TdmStatusFetchingTorrent", "Подготовка загрузки..." },
            { "TdmStatusDownloading", "Скачивание..." },
            { "TdmStatusVerifying", "Проверка файлов..." },
            { "TdmStatusFinishing", "Завершение..." },
            { "TdmStatusPaused", "Приостановлено" },
            { "TdmPeersFormat", "сидов: {0}, пиров: {1}" },
            { "MwBtnPause", "ПАУЗА" },
            { "MwBtnResume", "ПРОДОЛЖИТЬ" },
            { "MwBtnRunning", "ЗАПУЩЕНО" },
            { "MsgBoxTitleVerify", "Проверка клиента" },
            { "MsgBoxVerifyDone", "Проверка завершена, клиент в порядке." },
            { "MsgBoxVerifyUnavailable", "Проверка доступна только для клиента, установленного лаунчером." },
            { "MsgBoxVerifyBusy", "Дождитесь завершения текущей загрузки." },
            { "Fix114NoAccess", "Нет прав на запись в папку:\n{0}\n\nЗапустите лаунчер от имени администратора." },
            { "Fix114FileLocked", "Не удалось удалить папку: файл занят другим процессом.\n\nЗакройте Battle.net и повторите попытку." },
            { "Fix114DeleteFailed", "Не удалось удалить папку:\n{0}" },

            { "MwRailSite", "Сайт" },
            { "MwRailAccount", "Кабинет" },
            { "MwRailForum", "Форум" },
            { "MwRailSupport", "Помощь" },
            { "MwRailSettings", "Настройки" },
            { "MwHeroKicker", "АДДОН" },
            { "MwVersionChip", "Версия {0}" },
            { "MwPanelClient", "КЛИЕНТ" },
            { "MwPanelInstall", "УСТАНОВКА" },
            { "MwPanelSeeding", "ЗАГРУЗКА" },
            { "MwPanelService", "ОБСЛУЖИВАНИЕ" },
            { "MwPathNotSet", "Папка не выбрана" },
            { "MwDiskUsage", "Занято на диске" },
            { "MwDownloadSize", "Размер загрузки" },
            { "MwInstallHint", "Клиент не установлен. Выберите папку — лаунчер скачает и установит его." },
            { "MwSvcCheckHint", "Сверка по хешам и починка" },
            { "MwSeeds", "Сиды" },
            { "MwPeers", "Пиры" },
            { "MwSpeedLimit", "Ограничение скорости" },
            { "MwNoLimit", "Без лимита" },
            { "MwLimitValue", "{0} КБ/с" },
            { "MwAllNews", "Все новости" },
            { "MwStateReady", "Клиент готов к запуску" },
            { "MwStateRunning", "Клиент запущен" },
            { "MwStateNotInstalled", "Клиент не установлен" },
            { "MwStatePaused", "Загрузка приостановлена" },
            { "MwStateDownloading", "Скачивание клиента" },
            { "MwNotInstalledHint", "Загрузку можно поставить на паузу в любой момент" },
            { "MwPausedHint", "Нажмите «Продолжить», чтобы докачать остаток" },
            { "MwBtnDownload", "СКАЧАТЬ" },
            { "MwOfFormat", "{0} из {1}" },
            { "MwEtaFormat", "осталось ~{0} мин" },
            { "MwEtaUnknown", "время неизвестно" },
            { "MwPeersShort", "сиды {0} · пиры {1}" },
            { "MwCancelTooltip", "Отменить загрузку и удалить скачанное" },
            { "MwBtnStopCheck", "ОСТАНОВИТЬ" },
            { "MsgBoxDownloadPending", "Есть незавершённая загрузка в папке:\n{0}\n\nЧтобы выбрать другую папку, сначала отмените загрузку — кнопка с крестиком рядом с «Продолжить»." },
			{ "MsgBoxTitleCache", "Кэш" },
			{ "MsgBoxCacheCleared", "Кэш клиента очищен." },
			{ "MsgBoxCacheEmpty", "Кэш пуст, очищать нечего." },
			{ "MsgBoxCacheError", "Не удалось очистить кэш:\n{0}" },
			{ "MsgBoxTitleCancel", "Отмена загрузки" },
			{ "MsgBoxCancelConfirm", "Отменить загрузку и удалить уже скачанное?\n\nПродолжить с этого места потом не получится — качать придётся заново." },
		{ "TdmStatusDiscarding", "Удаление загруженного..." },
			{ "AnswerCdn", "Оптимальный" },
            { "CdmStatusBootstrap", "Загрузка базовых файлов..." },
            { "CdmStatusPreparing", "Подготовка..." },
            { "CdmStatusDownloading", "Скачивание игровых данных..." },
            { "CdmStatusVerifying", "Проверка файлов..." },
            { "CdmStatusRepairing", "Докачка повреждённых файлов..." },
            { "CdmStatusFinishing", "Завершение..." },
            { "CdmNoSpace", "Недостаточно места на диске: нужно {0}, свободно {1}." },
            { "CdmClientRunning", "Игра запущена. Закройте её и нажмите «Продолжить»." },
            { "MsgBoxCdnFailed", "Не удалось скачать данные клиента:\n{0}\n\nНажмите «Продолжить», чтобы попробовать снова." },
            { "MsgBoxTorrentFailed", "Загрузка клиента прервалась:\n{0}\n\nНажмите «Продолжить», чтобы попробовать снова, или крестик рядом, чтобы отменить загрузку." },
            { "MsgBoxCdnVerifyFailed", "Не удалось проверить клиент:\n{0}" },
            { "MsgBoxVerifyClientRunning", "Закройте игру перед проверкой клиента." },
            { "MsgBoxResumeClientRunning", "Закройте игру, чтобы продолжить загрузку." },
            { "MsgBoxVerifyRepaired", "Проверка завершена. Повреждённых или недостающих файлов докачано: {0}." },
            { "GsSectionConnection", "СОЕДИНЕНИЕ" },
            { "GsLabelProxy", "Прокси" },
            { "GsProxyHint", "Пока доступно только прямое соединение" },
            { "GsProxyNone", "Без прокси" },
            { "GsSectionLog", "ЖУРНАЛ" },
            { "GsHintNoLimit", "0 — без ограничений" },
            { "GsLanguageHint", "Язык клиента настраивается отдельно" },
            { "GsDeleteHint", "Освободит место на диске. Действие необратимо" },
            { "GsBtnDelete", "Удалить" },
            { "GsUnitKbs", "КБ/с" },
            { "GsUnitMs", "мс" }
        };

        // English table, keyed by the same ids as the Russian one. A key missing here makes
        // GetLocalizedStr return the raw key while "en" is active, even if the Russian table has
        // it.
        _localizations["en"] = new Dictionary<string, string>
        {
            // Loader
            { "LoaderStartingStr", "Starting..." },
            { "LoaderCacheInitStr", "Caching data..." },
            { "LoaderVersionCheck", "Checking for updates..." },
            { "LoaderUpdateTitle", "Update" },
            { "LoaderUpdateAvailable", "A new launcher version is available!\n\nCurrent: {0}\nNew: {1}\n\nUpdate now?" },
            { "LoaderUpdating", "Updating launcher..." },

            // MessageBox
            { "MsgBoxTitleWarning", "Warning!" },
            { "MsgBoxTitleClient", "Client" },
            { "MsgBoxTitleError", "Error" },
            { "MsgBoxTitleDelete", "Delete client" },
            { "MsgBoxClientNotFound", "No client found in the selected folder.\nWhich client do you want to download?\n\nOptimal — lets you start playing while the main content keeps loading gradually. About 16 GB.\nFull — lets you start playing comfortably, without the main content loading gradually." },
            { "MsgBoxClientNotFoundFullOnly", "No client found in the selected folder.\nDownload the full client?" },
            { "MsgBoxClientNotFoundCdnOnly", "No client found in the selected folder.\nDownload the client? It is about 16 GB." },
            { "MsgBoxSubfolderError", "Failed to create folder:" },
            { "MsgBoxDeleteConfirm", "Are you sure you want to delete the client?\n\nThis action cannot be undone." },
            { "AnswerYes", "Yes" },
            { "AnswerNo", "No" },
            { "AnswerCancel", "Cancel" },
            { "AnswerOK", "Ok" },
            { "AnswerFull", "Full" },

            // Global settings
            { "GsTitleText", "LAUNCHER SETTINGS" },
            { "GsSectionDownload", "DOWNLOAD" },
            { "GsLabelMaxSpeed", "Max download speed (KB/s, 0 = unlimited)" },
            { "GsSectionLogger", "LOGGER" },
            { "GsLabelLoggerEnabled", "Keep a work log" },
            { "GsLabelLoggerInterval", "Save interval" },
            { "GsSectionLocalization", "LOCALIZATION" },
            { "GsLabelLanguage", "Launcher language" },
            { "GsBtnCancel", "Cancel" },
            { "GsBtnSave", "Save" },

            // Exec picker
            { "EpSubtitle", "Multiple executables found. Select the version:" },
            { "EpBtnCancel", "Cancel" },
            { "EpBtnSelect", "Select" },

            // Main window data fill
            { "MwClientVersion", "Client version: " },
            { "MwAccountLink", "Account" },
            { "MwSelectFolder", "Select client folder" },
            { "MwNewsTitle", "NEWS" },
            { "MwBtnOptions", "Options" },
            { "MwBtnPlay", "PLAY" },
            { "MwOptTitle", "SETTINGS" },
            { "MwOptClientPath", "Client path" },
            { "MwOptBrowse", "Browse..." },
            { "MwOptClientLang", "Client language" },
            { "MwOptService", "Service" },
            { "MwOptDeleteClient", "Delete client" },
            { "MwOptClose", "Close" },
			{ "MwOnlineText", "Online: " },
			{ "MwSvcBtnClearCache", "Clear Cache" },
			{ "MwSvcBtnFix114", "Fix error 114" },
			{ "MwSvcBtnCheckClient", "Check Client" },
			{ "DmStatusDownloading", "Downloading..." },
            { "DmStatusExtracting", "Extracting..." },
            { "DmStatusDone", "Done!" },
            { "DmStatusCancelled", "Cancelled" },
            { "DmStatusError", "Download error" },
            { "DmStatusStarting", "Starting..." },
            { "DmStatusResolving", "Resolving the download address..." },
            { "MwBtnCancel", "CANCEL" },
            { "TdmStatusStarting", "Preparing..." },
            { "TdmStatusFetchingTorrent", "Preparing the download..." },
            { "TdmStatusDownloading", "Downloading..." },
            { "TdmStatusVerifying", "Verifying files..." },
            { "TdmStatusFinishing", "Finishing..." },
            { "TdmStatusPaused", "Paused" },
            { "TdmPeersFormat", "seeds: {0}, peers: {1}" },
            { "MwBtnPause", "PAUSE" },
            { "MwBtnResume", "RESUME" },
            { "MwBtnRunning", "RUNNING" },
            { "MsgBoxTitleVerify", "Client check" },
            { "MsgBoxVerifyDone", "Check complete, the client is intact." },
            { "MsgBoxVerifyUnavailable", "Verification is only available for a client installed by the launcher." },
            { "MsgBoxVerifyBusy", "Wait for the current download to finish." },
            { "Fix114NoAccess", "No write access to folder:\n{0}\n\nTry running the launcher as Administrator." },
            { "Fix114FileLocked", "Failed to delete folder: a file is in use by another process." },
            { "Fix114DeleteFailed", "Failed to delete folder:\n{0}" },

            { "MwRailSite", "Site" },
            { "MwRailAccount", "Account" },
            { "MwRailForum", "Forum" },
            { "MwRailSupport", "Support" },
            { "MwRailSettings", "Settings" },
            { "MwHeroKicker", "EXPANSION" },
            { "MwVersionChip", "Version {0}" },
            { "MwPanelClient", "CLIENT" },
            { "MwPanelInstall", "INSTALL" },
            { "MwPanelSeeding", "DOWNLOAD" },
            { "MwPanelService", "MAINTENANCE" },
            { "MwPathNotSet", "No folder selected" },
            { "MwDiskUsage", "Disk usage" },
            { "MwDownloadSize", "Download size" },
            { "MwInstallHint", "The client is not installed. Pick a folder and the launcher will download and install it." },
            { "MwSvcCheckHint", "Hash check and repair" },
            { "MwSeeds", "Seeds" },
            { "MwPeers", "Peers" },
            { "MwSpeedLimit", "Speed limit" },
            { "MwNoLimit", "Unlimited" },
            { "MwLimitValue", "{0} KB/s" },
            { "MwAllNews", "All news" },
            { "MwStateReady", "Client is ready to launch" },
            { "MwStateRunning", "Client is running" },
            { "MwStateNotInstalled", "Client is not installed" },
            { "MwStatePaused", "Download paused" },
            { "MwStateDownloading", "Downloading the client" },
            { "MwNotInstalledHint", "The download can be paused at any time" },
            { "MwPausedHint", "Press Resume to finish the download" },
            { "MwBtnDownload", "DOWNLOAD" },
            { "MwOfFormat", "{0} of {1}" },
            { "MwEtaFormat", "~{0} min left" },
            { "MwEtaUnknown", "time unknown" },
            { "MwPeersShort", "seeds {0} · peers {1}" },
            { "MwCancelTooltip", "Cancel the download and delete what was downloaded" },
            { "MwBtnStopCheck", "STOP" },
            { "MsgBoxDownloadPending", "There is an unfinished download in:\n{0}\n\nTo pick another folder, cancel the download first — the cross button next to Resume." },
			{ "MsgBoxTitleCache", "Cache" },
			{ "MsgBoxCacheCleared", "The client cache has been cleared." },
			{ "MsgBoxCacheEmpty", "The cache is already empty." },
			{ "MsgBoxCacheError", "Failed to clear the cache:\n{0}" },
			{ "MsgBoxTitleCancel", "Cancel download" },
			{ "MsgBoxCancelConfirm", "Cancel the download and delete what has been downloaded?\n\nYou will not be able to continue from this point later — it will have to start over." },
		{ "TdmStatusDiscarding", "Removing downloaded files..." },
            { "AnswerCdn", "Optimal" },
            { "CdmStatusBootstrap", "Downloading base files..." },
            { "CdmStatusPreparing", "Preparing..." },
            { "CdmStatusDownloading", "Downloading game data..." },
            { "CdmStatusVerifying", "Verifying files..." },
            { "CdmStatusRepairing", "Re-downloading damaged files..." },
            { "CdmStatusFinishing", "Finishing..." },
            { "CdmNoSpace", "Not enough disk space: {0} needed, {1} free." },
            { "CdmClientRunning", "The game is running. Close it and press Resume." },
            { "MsgBoxCdnFailed", "Could not download the client data:\n{0}\n\nPress Resume to try again." },
            { "MsgBoxTorrentFailed", "The client download stopped:\n{0}\n\nPress Resume to try again, or the cross next to it to cancel the download." },
            { "MsgBoxCdnVerifyFailed", "Could not check the client:\n{0}" },
            { "MsgBoxVerifyClientRunning", "Close the game before checking the client." },
            { "MsgBoxResumeClientRunning", "Close the game to continue the download." },
            { "MsgBoxVerifyRepaired", "Check complete. Damaged or missing files downloaded again: {0}." },
            { "GsSectionConnection", "CONNECTION" },
            { "GsLabelProxy", "Proxy" },
            { "GsProxyHint", "Only a direct connection is available for now" },
            { "GsProxyNone", "No proxy" },
            { "GsSectionLog", "LOG" },
            { "GsHintNoLimit", "0 — unlimited" },
            { "GsLanguageHint", "The client language is set separately" },
            { "GsDeleteHint", "Frees up disk space. This cannot be undone" },
            { "GsBtnDelete", "Delete" },
            { "GsUnitKbs", "KB/s" },
            { "GsUnitMs", "ms" }
        };

        // Count is the number of locales, which is 2 after a normal run, not the number of
        // strings.
        Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"Localizator. Loaded {_localizations.Count} locales", true));
    }

    /// <summary>
    /// Returns the text for p_Key in the active locale. On any failure it logs an error and returns
    /// the key unchanged, so the UI shows the id instead of throwing. For example, with "en"
    /// active, "MwBtnPlay" gives "PLAY", while "NoSuchKey" gives "NoSuchKey". A null p_Key makes
    /// ContainsKey throw ArgumentNullException.
    /// </summary>
    public static string GetLocalizedStr(string p_Key)
    {
        // An empty table means LoadLocales has not run yet. Every key then comes back as itself.
        if (_localizations == null || _localizations.Count == 0)
        {
            Logger.Instance.Log(new LogMessage(LogTypes.Error, $"Localizator. Current locale is not initialized.", true));
            return p_Key;
        }

        // Handles two cases in one check: an active locale that has no table, and a key that is
        // absent from the active table. Both fall back to the key.
        if (!_localizations.TryGetValue(_selectedLocale, out var items) || !items.ContainsKey(p_Key))
        {
            Logger.Instance.Log(new LogMessage(LogTypes.Error, $"Localizator. Key {p_Key} not found.", true));
            return p_Key;
        }

        // This index cannot throw, because the check above has already proved that both the locale
        // and the key exist.
        return _localizations[_selectedLocale][p_Key];
    }

    /// <summary>
    /// Accepts only a locale already loaded and falls back to "en" for anything else. Calling it
    /// before LoadLocales therefore always selects "en", even for "ru", because the table is still
    /// empty. A null argument throws ArgumentNullException from ContainsKey.
    /// </summary>
    public static void SetLocale(string p_Locale)
    {
        _selectedLocale = _localizations.ContainsKey(p_Locale) ? p_Locale : "en";
        // Logs the requested code, not the stored one. After a fallback, the log can name a locale
        // that is not actually in use.
        Logger.Instance.Log(new LogMessage(LogTypes.Debug, "Localizator. Selected Locale: " + p_Locale, true));
    }

    /// <summary>
    /// Returns the stored code, which reflects any fallback to "en" made by SetLocale.
    /// </summary>
    public static string GetCurrentLocale()
    {
        return _selectedLocale;
    }

    /// <summary>
    /// Writes the active locale's text into each element in the list, in list order. Calling it
    /// again after SetLocale relocalizes the same elements. A null list throws at Count before
    /// anything is logged.
    /// </summary>
    public static void LocalizeUI(List<LocalizedItem> p_localizableItems)
    {
        // Starts at the full list size and is reduced only for unknown UIType values. Items
        // skipped because their Element has the wrong runtime type, or is null, are still counted
        // in the final log.
        int localizedItemsSize = p_localizableItems.Count;
        Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"Localizator. Starting UI localization. Elements count: {localizedItemsSize}", true));

        foreach (LocalizedItem item in p_localizableItems)
        {
            // The declared UIType picks the branch. Each branch then type-tests Element, so a
            // mismatch such as a TextBlock tagged UIButton is skipped without any assignment or
            // log.
            switch (item.GetUIType())
            {
                case UIType.UIButton:
                    if (item.Element is Button button)
                    {
                        // Content takes the plain string, which replaces any previous content of
                        // the button, including nested visuals.
                        button.Content = GetLocalizedStr(item.GetLocalizedStr());
                    }
                    break;

                case UIType.UITooltip:
                    // Any UIElement qualifies here. Only a null Element fails the test, since the
                    // field is already typed UIElement.
                    if (item.Element is UIElement uiElement)
                    {
                        // Sets the attached ToolTip property to a string, which WPF shows as a
                        // plain text tooltip and which replaces any existing tooltip.
                        ToolTipService.SetToolTip(uiElement, GetLocalizedStr(item.GetLocalizedStr()));
                    }
                    break;

                case UIType.UIComboBoxItem:
                    if (item.Element is ComboBoxItem comboBoxItem)
                    {
                        comboBoxItem.Content = GetLocalizedStr(item.GetLocalizedStr());
                    }
                    break;

                case UIType.UILabel:
                    if (item.Element is Label label)
                    {
                        label.Content = GetLocalizedStr(item.GetLocalizedStr());
                    }
                    break;

                case UIType.UITextBlock:
                    if (item.Element is TextBlock textBlock)
                    {
                        // TextBlock has no Content, so the resolved string goes to Text.
                        textBlock.Text = GetLocalizedStr(item.GetLocalizedStr());
                    }
                    break;

                // Reached only for values cast outside the enum, such as (UIType)7. For example,
                // with three items of which one is (UIType)7, the summary below reports 2.
                default:
                    localizedItemsSize--;
                    Logger.Instance.Log(new LogMessage(LogTypes.Error, "Localizator. Wrong UI Type", true));
                    break;
            }
        }

        Logger.Instance.Log(new LogMessage(LogTypes.Debug, $"Localizator. UI localized {localizedItemsSize} elements", true));
    }
}
