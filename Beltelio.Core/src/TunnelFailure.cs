/*
 * Maps the tail of the helper's log to a block reason by matching lowercase English and Russian
 * fragments, trusting an environment report only when it is complete. Fragments are tried in a
 * fixed order: unsupported driver, library load failure, existing adapter, then failures during
 * adapter or driver creation, split by signature refusal, declined prompt or denied access.
 * ClassifyTimeout handles installs that timed out without a verdict. Both paths pass driver
 * failures to TunnelCapability.Refine.
 */
using System;

namespace Beltelio.Core
{
    // Классификация отказа по хвосту журнала вспомогательного слоя.
    public static class TunnelFailure
    {
        public static TunnelBlockReason Classify(string logTail, EnvironmentReport environment)
        {
            // An empty tail gives Unknown. An incomplete report is dropped so that no later branch
            // relies on partial data.
            if (String.IsNullOrEmpty(logTail)) return TunnelBlockReason.Unknown;
            if (environment != null && !environment.Complete)
                environment = null;
            // Lowercasing once lets every needle be matched as an ordinal lowercase substring.
            string lower = logTail.ToLowerInvariant();

            // Checked first, so an unsupported-driver message wins even when adapter-creation text
            // also appears.
            if (Contains(lower, "unsupported driver"))
                return TunnelBlockReason.OutdatedClient;

            // Marks a failure during adapter or driver creation; only then are the signature,
            // prompt and access checks consulted.
            bool driverPhase = Contains(lower, "create adapter") ||
                               Contains(lower, "creating adapter") ||
                               Contains(lower, "creating interface") ||
                               Contains(lower, "create tun") ||
                               Contains(lower, "open tun") ||
                               Contains(lower, "installing driver");

            if (Contains(lower, "unable to load library") ||
                Contains(lower, "unable to load dll") ||
                Contains(lower, "the specified module could not be found") ||
                Contains(lower, "не найден указанный модуль"))
            {
                // Without a trusted report the cause cannot be told apart, so the result is
                // Unknown. Wintun present on a Windows 7 report without DLL search flags points to
                // the OS update; any other case counts as missing files.
                if (environment == null)
                    return TunnelBlockReason.Unknown;
                if (environment.Wintun.Exists)
                {
                    // Чинится обновлением Windows KB2533623.
                    if (environment.IsWindows7 != false && environment.DllSearchFlags == false)
                        return TunnelBlockReason.NoDllSearchUpdate;
                }
                return TunnelBlockReason.MissingFiles;
            }

            // Runs before the creation-phase tests, so an existing adapter reads as busy even
            // inside a creation failure.
            if (Contains(lower, "file already exists") ||
                Contains(lower, "already exists") ||
                Contains(lower, "уже существует"))
                return TunnelBlockReason.AdapterBusy;

            if (driverPhase && LooksLikeSignatureRefusal(lower))
                return TunnelBlockReason.NoSha2Update;
            if (driverPhase && LooksLikePromptDeclined(lower))
                return TunnelBlockReason.DriverPromptDeclined;
            if (driverPhase && (Contains(lower, "access is denied") || Contains(lower, "отказано в доступе")))
                return TunnelBlockReason.NoAdminRights;
            // A creation failure with no recognised code falls back on the report. Missing SHA-2
            // support gives NoSha2Update; otherwise DriverInstallFailed goes through Refine.
            // Example: on a Windows 10 report the result is WrongBuildForThisWindows.
            if (driverPhase)
                return environment != null && environment.Sha2 == Sha2Support.Missing
                    ? TunnelBlockReason.NoSha2Update
                    : TunnelCapability.Refine(TunnelBlockReason.DriverInstallFailed, environment);

            return TunnelBlockReason.Unknown;
        }

        // Установка, которая так и не вышла за минуту, без готового кода Windows почти всегда
        // встала на проверке подписи — у старого драйвера она повисает молча, без отказа.
        public static TunnelBlockReason ClassifyTimeout(EnvironmentReport environment)
        {
            // An installed driver rules out the SHA-2 verdict here, with no override for a
            // remembered failure. Otherwise AdapterTimeout goes through Refine.
            if (environment != null && !environment.Complete)
                environment = null;
            if (environment != null && environment.Sha2 == Sha2Support.Missing &&
                environment.DriverInstalled != true)
                return TunnelBlockReason.NoSha2Update;
            return TunnelCapability.Refine(TunnelBlockReason.AdapterTimeout, environment);
        }

        private static bool LooksLikeSignatureRefusal(string text)
        {
            // One matching fragment is enough; the Russian stem covers the inflected forms of the
            // word.
            return Contains(text, "0x800b") ||
                   Contains(text, "e000024b") ||
                   Contains(text, "signature") ||
                   Contains(text, "signed") ||
                   Contains(text, "certificate chain") ||
                   Contains(text, "подпис");
        }

        // 0x4c7 (1223) — это ERROR_CANCELLED: пользователь отменил окно Windows.
        private static bool LooksLikePromptDeclined(string text)
        {
            return Contains(text, "0x000004c7") ||
                   Contains(text, "code 0x4c7") ||
                   Contains(text, "отменена пользователем") ||
                   Contains(text, "canceled by the user") ||
                   Contains(text, "cancelled by the user");
        }

        // codes — через запятую, «0x000004c7» или «1223».
        public static bool CodesShowPromptDeclined(string codes)
        {
            // Each comma-separated part is trimmed. The hex form is compared ignoring case and the
            // decimal form exactly. Example: " 5, 0X000004C7" returns true.
            if (String.IsNullOrEmpty(codes)) return false;
            foreach (string part in codes.Split(','))
            {
                string code = part.Trim();
                if (String.Equals(code, "0x000004c7", StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(code, "1223", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        public static string PromptDeclinedLine(string where)
        {
            return "tun_driver_prompt declined where=" + where;
        }

        /// <summary>
        /// The match is ordinal and case-sensitive, so callers pass lowercased text and lowercase
        /// needles.
        /// </summary>
        private static bool Contains(string haystack, string needle)
        {
            return haystack.IndexOf(needle, StringComparison.Ordinal) >= 0;
        }
    }

    // Тексты для отказа вернуть сетевые настройки прошлого сеанса.
    public static class PreviousRestoreFailedTexts
    {
        public const string Headline = "Не удалось вернуть настройки сети прошлого сеанса";
        public const string Why = "Beltelio не смогла вернуть DNS сетевой карты после прошлого запуска: карта ещё не появилась или защитная программа запретила изменение. Пока это так, «Весь трафик» не включаем, чтобы не испортить настройки сети. Режим «Только браузер» работает.";
        public const string Action = "Нажмите «Проверить ещё раз». Если не помогает — перезагрузите компьютер.";
        public const string Short = "не удалось вернуть настройки сети прошлого сеанса";

        // Классификация по тексту отказа, с которым вернулся фоновый слой.
        public static TunnelBlockReason ReasonFor(NetworkRoutesException ex)
        {
            // Only the exact Russian message prefix maps to PreviousRestoreFailed. Any other
            // message, a null message or a null exception counts as RoutesFailed.
            return ex != null && ex.Message != null &&
                   ex.Message.StartsWith("Не удалось вернуть сетевые настройки после прошлого запуска", StringComparison.Ordinal)
                ? TunnelBlockReason.PreviousRestoreFailed
                : TunnelBlockReason.RoutesFailed;
        }
    }
}
