/*
 * Turns an environment report and a remembered failure reason into a user-facing diagnosis for the
 * whole-computer tunnel mode. Evaluate checks blockers in a fixed priority order and falls back to
 * the remembered reason only when none apply. Refine may rewrite that reason to a build mismatch
 * on Windows 10 or newer. Describe maps each reason to a TunnelDiagnosis with Russian headline,
 * explanation, action, fix kind, optional link and a short phrase. Cache lifetime and whether a
 * reason may be stored are decided here too, and UpdateLinkForPress picks which update link each
 * repeated button press offers.
 */
using System;

namespace Beltelio.Core
{
    public static class TunnelCapability
    {
        /// <summary>
        /// Default lifetime in days for a remembered reason; TtlDaysFor returns it for every reason
        /// except the two short-lived ones.
        /// </summary>
        public const int CacheTtlDays = 7;
        /// <summary>
        /// One-day lifetime that TtlDaysFor returns for DriverInstallFailed and
        /// TunnelUnavailableOnThisWindows, so those outcomes are rechecked sooner.
        /// </summary>
        public const int ShortCacheTtlDays = 1;
        /// <summary>
        /// Per-architecture update download addresses. Sha2UpdateUrlFor and ServicingStackUrlFor
        /// choose the x64 or x86 member of each pair, and UpdateLinkForPress offers the SHA-2 pair
        /// on the first press and the servicing stack pair on later presses.
        /// </summary>
        public const string Sha2UpdateUrlX64 = "https://catalog.s.download.windowsupdate.com/c/msdownload/update/software/secu/2019/09/windows6.1-kb4474419-v3-x64_b5614c6cea5cb4e198717789633dca16308ef79c.msu";
        public const string Sha2UpdateUrlX86 = "https://catalog.s.download.windowsupdate.com/c/msdownload/update/software/secu/2019/09/windows6.1-kb4474419-v3-x86_0f687d50402790f340087c576886501b3223bec6.msu";
        public const string ServicingStackUrlX64 = "https://catalog.s.download.windowsupdate.com/c/msdownload/update/software/secu/2019/03/windows6.1-kb4490628-x64_d3de52d6987f7c8bdc2c015dca69eac96047c76e.msu";
        public const string ServicingStackUrlX86 = "https://catalog.s.download.windowsupdate.com/c/msdownload/update/software/secu/2019/03/windows6.1-kb4490628-x86_3cdb3df55b9cd7ef7fcb24fc4e237ea287ad0992.msu";
        public const string DllSearchUpdateUrl = "";
        /// <summary>
        /// Command text for opening the Windows Update control panel item.
        /// </summary>
        public const string WindowsUpdatePanel = "control /name Microsoft.WindowsUpdate";
        public const string MainBuildUrl = "https://vpn-download.example";
        /// <summary>
        /// Click hints chosen by ModeLineClickHint: the retry hint for the Retry and Recheck fix
        /// kinds, and the help hint for every other fix kind.
        /// </summary>
        public const string ModeLineRetryHint = "Нажмите, чтобы попробовать снова.";
        public const string ModeLineHelpHint = "Нажмите, чтобы узнать, что делать.";

        /// <summary>
        /// Example: DriverInstallFailed gives 1 day and NoAdminRights gives 7. Both short-lived
        /// reasons are also rejected by IsWorthRemembering, so the short lifetime only takes effect
        /// when a reason is stored without that check.
        /// </summary>
        public static int TtlDaysFor(TunnelBlockReason reason)
        {
            switch (reason)
            {
                case TunnelBlockReason.DriverInstallFailed:
                case TunnelBlockReason.TunnelUnavailableOnThisWindows:
                    return ShortCacheTtlDays;
                default:
                    return CacheTtlDays;
            }
        }

        /// <summary>
        /// None and the transient or session-bound outcomes return false. These include a busy or
        /// timed-out adapter, failed routes, another VPN, a declined prompt, a failed restore, a
        /// failed driver install and Unknown. Every other reason returns true, for example
        /// NoAdminRights, MissingFiles, OutdatedClient, NoSha2Update, NoDllSearchUpdate and
        /// WrongBuildForThisWindows. A newly added enum member is therefore rememberable by
        /// default.
        /// </summary>
        public static bool IsWorthRemembering(TunnelBlockReason reason)
        {
            switch (reason)
            {
                case TunnelBlockReason.None:
                case TunnelBlockReason.AdapterBusy:
                case TunnelBlockReason.RoutesFailed:
                case TunnelBlockReason.Unknown:
                case TunnelBlockReason.OtherVpnActive:
                case TunnelBlockReason.AdapterTimeout:
                case TunnelBlockReason.DriverInstallFailed:
                case TunnelBlockReason.TunnelUnavailableOnThisWindows:
                case TunnelBlockReason.DriverPromptDeclined:
                case TunnelBlockReason.PreviousRestoreFailed:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// A reason is stored only when it is worth remembering and the report it was measured
        /// against is non-null and Complete. A partial environment scan therefore never produces a
        /// remembered verdict.
        /// </summary>
        public static bool CanRemember(TunnelBlockReason reason, EnvironmentReport basis)
        {
            return IsWorthRemembering(reason) && basis != null && basis.Complete;
        }

        // SHA-2 KB за OSArch: если OSArch отсутствует/пустой — x86 (fail-closed).
        public static string Sha2UpdateUrlFor(string osArch)
        {
            return IsX64(osArch) ? Sha2UpdateUrlX64 : Sha2UpdateUrlX86;
        }

        /// <summary>
        /// Uses the same architecture rule as Sha2UpdateUrlFor. The NoSha2Update text tells the
        /// user to install this preparatory servicing stack update first when the main update will
        /// not install.
        /// </summary>
        public static string ServicingStackUrlFor(string osArch)
        {
            return IsX64(osArch) ? ServicingStackUrlX64 : ServicingStackUrlX86;
        }

        // Первое нажатие — ссылка на SHA-2-обновление (из диагноза или по архитектуре),
        // последующие — подготовительный SSU для той же архитектуры.
        public static string UpdateLinkForPress(TunnelDiagnosis diagnosis, int pressCount, string osArch)
        {
            // Only WindowsUpdate diagnoses have a press-dependent link; a null diagnosis or any
            // other fix kind yields an empty string.
            if (diagnosis == null || diagnosis.Fix != TunnelFixKind.WindowsUpdate)
                return String.Empty;
            // Press counts of 1, 0 or below all count as the first press. A link already stored in
            // the diagnosis wins over the architecture lookup. Link is read through Length, so it
            // must be non-null here; the NoSha2Update case of Describe always fills it.
            if (pressCount <= 1)
                return diagnosis.Link.Length > 0 ? diagnosis.Link : Sha2UpdateUrlFor(osArch);
            // Example: a second or later press with osArch "AMD64" returns the x64 servicing stack
            // address.
            return ServicingStackUrlFor(osArch);
        }

        // Fail-closed: любое сомнение / отсутствующий OSArch — x86.
        private static bool IsX64(string osArch)
        {
            // Example: "AMD64" and "x64" contain "64" and count as x64, while "x86", an empty
            // string or null count as x86. The ordinal match is case-sensitive, but digits have no
            // case.
            return osArch != null && osArch.IndexOf("64", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// The first blocker found wins, in this order: an incomplete report yields the ready
        /// diagnosis None rather than a guess, then missing elevation, then missing tun or wintun
        /// files, then the Windows 7 DLL search gap, then missing SHA-2 support.
        /// </summary>
        public static TunnelDiagnosis Evaluate(EnvironmentReport env, TunnelBlockReason remembered)
        {
            if (env == null || !env.Complete)
                return Describe(TunnelBlockReason.None);
            if (!env.Elevated)
                return Describe(TunnelBlockReason.NoAdminRights);
            if (!env.Tun.Exists || !env.Wintun.Exists)
                return Describe(TunnelBlockReason.MissingFiles);
            // Both values are nullable and compared with false, so an unknown OS still counts as
            // Windows 7, while an unknown DllSearchFlags does not block.
            if (env.IsWindows7 != false && env.DllSearchFlags == false)
                return Describe(TunnelBlockReason.NoDllSearchUpdate, env.OsArch);
            // A remembered DriverInstallFailed overrides an installed driver, so the SHA-2
            // diagnosis still appears when the last install attempt failed. When DriverInstalled
            // is not exactly true, the SHA-2 diagnosis always appears.
            if (env.Sha2 == Sha2Support.Missing)
            {
                // Драйвер уже установлен — значит его подпись Windows приняла;
                // страница обновления SHA-2 тут только ввела бы в заблуждение.
                if (env.DriverInstalled != true || remembered == TunnelBlockReason.DriverInstallFailed)
                    return Describe(TunnelBlockReason.NoSha2Update, env.OsArch);
            }
            // A remembered None or AdapterBusy reports ready. Every other remembered reason goes
            // through Refine and receives both arch and header, which only NoSha2Update and
            // TunnelUnavailableOnThisWindows read.
            switch (remembered)
            {
                case TunnelBlockReason.None:
                case TunnelBlockReason.AdapterBusy:
                    return Describe(TunnelBlockReason.None);
                default:
                    return Describe(Refine(remembered, env), env.OsArch, env.OsHeader);
            }
        }

        /// <summary>
        /// Only DriverInstallFailed and AdapterTimeout can change: on a report with
        /// IsWindows10OrNewer exactly true, they become WrongBuildForThisWindows. A null env keeps
        /// the original reason. Example: AdapterTimeout with IsWindows10OrNewer true returns
        /// WrongBuildForThisWindows; with false it stays AdapterTimeout.
        /// </summary>
        public static TunnelBlockReason Refine(TunnelBlockReason reason, EnvironmentReport env)
        {
            switch (reason)
            {
                case TunnelBlockReason.DriverInstallFailed:
                case TunnelBlockReason.AdapterTimeout:
                    if (env == null) return reason;
                    return env.IsWindows10OrNewer == true
                        ? TunnelBlockReason.WrongBuildForThisWindows
                        : reason;
                default:
                    return reason;
            }
        }

        // Windows 8 / Windows 8.1 различаются только номером сборки — другого надёжного признака нет.
        public static string Windows8Name(string osHeader)
        {
            // Example: a header starting "6.2." gives Windows 8, and null or anything else, such
            // as "6.3.", gives Windows 8.1.
            return osHeader != null && osHeader.StartsWith("6.2.", StringComparison.Ordinal)
                ? "Windows 8"
                : "Windows 8.1";
        }

        public static string ModeLineClickHint(TunnelFixKind fix)
        {
            return fix == TunnelFixKind.Retry || fix == TunnelFixKind.Recheck
                ? ModeLineRetryHint
                : ModeLineHelpHint;
        }

        /// <summary>
        /// These shorter overloads pass null for the missing arch and header. A null arch gives the
        /// x86 link in NoSha2Update, and a null header titles TunnelUnavailableOnThisWindows as
        /// Windows 8.1.
        /// </summary>
        public static TunnelDiagnosis Describe(TunnelBlockReason reason)
        {
            return Describe(reason, null, null);
        }

        public static TunnelDiagnosis Describe(TunnelBlockReason reason, string osArch)
        {
            return Describe(reason, osArch, null);
        }

        /// <summary>
        /// Each case passes, in order: the reason, a ready flag, headline, explanation, action, fix
        /// kind, link and short phrase. The ready flag is true only for None, and the last four
        /// arguments are null in every case. Only NoSha2Update, NoDllSearchUpdate and
        /// WrongBuildForThisWindows set a link.
        /// </summary>
        public static TunnelDiagnosis Describe(TunnelBlockReason reason, string osArch, string osHeader)
        {
            switch (reason)
            {
                case TunnelBlockReason.None:
                    // None is the only ready result. It carries the Retry fix kind, so
                    // ModeLineClickHint gives the retry hint for it.
                    return new TunnelDiagnosis(reason, true,
                        "Всё готово",
                        "Режим «Весь трафик» на этом компьютере доступен.",
                        "Ничего делать не нужно.",
                        TunnelFixKind.Retry, null,
                        "помех нет", null, null, null, null);

                case TunnelBlockReason.NoAdminRights:
                    return new TunnelDiagnosis(reason, false,
                        "Не хватает прав",
                        "Режим «Весь трафик» меняет сетевые настройки всего компьютера, а на это Windows требует прав администратора. Сейчас Beltelio запущена без них.",
                        "Перезапустите Beltelio от имени администратора — Windows спросит подтверждение. До этого VPN работает в режиме «Только браузер».",
                        TunnelFixKind.Elevate, null,
                        "не хватает прав администратора", null, null, null, null);

                case TunnelBlockReason.MissingFiles:
                    return new TunnelDiagnosis(reason, false,
                        "Не хватает файлов программы",
                        "В папке Beltelio нет файлов, которыми она заворачивает трафик всего компьютера. Чаще всего их удаляет антивирус — молча и после установки.",
                        "Нажмите «Скачать и восстановить»: Beltelio возьмёт установщик со своего сервера, сверит контрольную сумму и вернёт файлы на место.",
                        TunnelFixKind.Download, null,
                        "рядом с программой не хватает файлов", null, null, null, null);

                case TunnelBlockReason.OutdatedClient:
                    return new TunnelDiagnosis(reason, false,
                        "Нужна свежая версия Beltelio",
                        "Сетевой компонент отказался запускаться: он не понял, каким способом его просят создать подключение. Это ошибка самой сборки, а не вашего компьютера, и она уже исправлена.",
                        "Нажмите «Скачать и восстановить» — Beltelio обновится со своего сервера. До обновления работает режим «Только браузер».",
                        TunnelFixKind.Download, null,
                        "эта версия программы устарела", null, null, null, null);

                case TunnelBlockReason.NoSha2Update:
                    // The link depends on osArch. UpdateLinkForPress returns this stored link on
                    // the first press when the diagnosis is passed back to it.
                    return new TunnelDiagnosis(reason, false,
                        "Не хватает обновления Windows KB4474419",
                        "На этом компьютере Windows 7 без обновления безопасности KB4474419. Без него Windows не признаёт подписи современных сетевых адаптеров и не даёт установить наш. Установить это обновление за вас Beltelio не может: его выпускает Microsoft и ставит сама Windows.",
                        "Нажмите «Скачать обновление Windows» — файл для вашей системы скачается сразу, запустите его и перезагрузите компьютер. Если браузер здесь не открывается, нажмите «Скопировать ссылку на обновление» и откройте её на другом устройстве. Если обновление не ставится, сначала поставьте подготовительное KB4490628 (адрес дадим той же кнопкой после отказа) и перезагрузитесь. После установки вернитесь сюда и нажмите «Проверить ещё раз». Пока обновления нет, VPN работает в режиме «Только браузер» — он полноценно защищает браузеры.",
                        TunnelFixKind.WindowsUpdate, Sha2UpdateUrlFor(osArch),
                        "Windows не принимает подпись сетевого адаптера", null, null, null, null);

                // Uses the WindowsUpdatePanel fix kind rather than WindowsUpdate, so
                // UpdateLinkForPress returns an empty string for this diagnosis.
                case TunnelBlockReason.NoDllSearchUpdate:
                    return new TunnelDiagnosis(reason, false,
                        "Windows не может загрузить адаптер",
                        "На этом компьютере Windows 7 без обновления KB2533623. Без него Windows не умеет загружать библиотеку сетевого адаптера так, как её загружает Beltelio, и до создания подключения дело не доходит вовсе. Отдельным файлом Microsoft это обновление больше не раздаёт — оно входит в накопительные обновления Windows.",
                        "Нажмите «Открыть Центр обновления» и установите все предложенные обновления Windows, затем перезагрузите компьютер. Вернитесь сюда и нажмите «Проверить ещё раз» — возможно, следом понадобится ещё одно обновление, и программа скажет об этом прямо. Пока обновления нет, VPN работает в режиме «Только браузер» — он полноценно защищает браузеры.",
                        TunnelFixKind.WindowsUpdatePanel, TunnelCapability.DllSearchUpdateUrl,
                        "Windows не умеет загружать библиотеку сетевого адаптера", null, null, null, null);

                case TunnelBlockReason.DriverInstallFailed:
                    return new TunnelDiagnosis(reason, false,
                        "Не удалось создать сетевое подключение",
                        "Windows не дала создать сетевое подключение Beltelio. Так бывает, когда антивирус блокирует установку сетевых компонентов или подключение осталось занятым после прошлого сеанса.",
                        "Перезагрузите компьютер и нажмите «Проверить ещё раз». Если повторится — напишите в поддержку прямо отсюда: журнал приложится сам.",
                        TunnelFixKind.Reboot, null,
                        "не удалось создать сетевое подключение", null, null, null, null);

                case TunnelBlockReason.DriverPromptDeclined:
                    return new TunnelDiagnosis(reason, false,
                        "Windows спросила разрешение — установку отменили",
                        "Чтобы включить «Весь трафик», Windows спрашивает разрешение установить сетевой адаптер Beltelio. В прошлый раз установку отменили.",
                        "Нажмите «Проверить ещё раз» и в окне «Безопасность Windows» выберите «Установить». Можно отметить «Всегда доверять программному обеспечению WireGuard LLC» — тогда Windows больше не спросит.",
                        TunnelFixKind.Recheck, null,
                        "установку сетевого адаптера отменили", null, null, null, null);

                // Refine produces this reason when a driver or timeout failure occurs on Windows
                // 10 or newer; the link sends the user to MainBuildUrl.
                case TunnelBlockReason.WrongBuildForThisWindows:
                    return new TunnelDiagnosis(reason, false,
                        "Нужна обычная версия Beltelio",
                        "На этом компьютере установлена версия Beltelio для Windows 7, а система у вас новее. Такая версия работает, но режим «Весь трафик» ей приходится включать самой, и Windows 10 этого не даёт. Обычная версия ставит всё нужное сразу при установке.",
                        "Нажмите «Открыть страницу загрузки», скачайте Beltelio с сайта и установите — она сама заменит эту. Подписка, оплата и устройства останутся прежними, входить заново не нужно. Пока вы этого не сделали, VPN работает в режиме «Только браузер» — он полноценно защищает браузеры.",
                        TunnelFixKind.MainBuild, MainBuildUrl,
                        "нужна обычная версия для вашей Windows", null, null, null, null);

                case TunnelBlockReason.AdapterTimeout:
                    return new TunnelDiagnosis(reason, false,
                        "Windows не успела создать подключение",
                        "Windows не успела создать сетевое подключение за минуту. Иногда помогает повторить, иногда — перезагрузить компьютер.",
                        "Нажмите «Повторить». Пока VPN работает в режиме «Только браузер».",
                        TunnelFixKind.Retry, null,
                        "Windows не успела создать сетевое подключение", null, null, null, null);

                // The headline begins with the name Windows8Name derives from osHeader; this is
                // the only case that reads the header.
                case TunnelBlockReason.TunnelUnavailableOnThisWindows:
                    return new TunnelDiagnosis(reason, false,
                        Windows8Name(osHeader) + ": «Весь трафик» пока недоступен",
                        "Сетевое подключение Beltelio на этой версии Windows не поднимается — мы разбираемся. VPN работает в режиме «Только браузер»: он защищает браузеры, остальные программы идут напрямую.",
                        "Если вам нужен весь трафик — напишите в поддержку прямо отсюда, журнал приложится сам. Кнопка «Проверить ещё раз» попробует снова.",
                        TunnelFixKind.Recheck, null,
                        "на этой версии Windows сетевое подключение не поднимается", null, null, null, null);

                case TunnelBlockReason.RoutesFailed:
                    return new TunnelDiagnosis(reason, false,
                        "Не удалось направить трафик в туннель",
                        "Подключение Beltelio создано, но Windows не приняла маршрут «весь трафик через VPN». На Windows 7 так бывает в первые секунды после создания подключения — это разовая помеха, а не поломка.",
                        "Нажмите «Повторить». Если повторяется раз за разом — перезагрузите компьютер и попробуйте снова; режим «Только браузер» тем временем работает.",
                        TunnelFixKind.Retry, null,
                        "маршрут в туннель не добавился", null, null, null, null);

                // The texts are the shared constants of PreviousRestoreFailedTexts, whose
                // ReasonFor also produces this reason.
                case TunnelBlockReason.PreviousRestoreFailed:
                    return new TunnelDiagnosis(reason, false,
                        PreviousRestoreFailedTexts.Headline,
                        PreviousRestoreFailedTexts.Why,
                        PreviousRestoreFailedTexts.Action,
                        TunnelFixKind.Recheck, null,
                        PreviousRestoreFailedTexts.Short, null, null, null, null);

                case TunnelBlockReason.AdapterBusy:
                    return new TunnelDiagnosis(reason, false,
                        "Подключение ещё занято",
                        "Сетевое подключение Beltelio осталось от прошлого сеанса, и Windows пока не освободила его. Это занимает несколько секунд.",
                        "Подождите немного и нажмите «Повторить». Если не отпускает — помогает перезагрузка компьютера.",
                        TunnelFixKind.Retry, null,
                        "подключение ещё занято прошлым сеансом", null, null, null, null);

                case TunnelBlockReason.OtherVpnActive:
                    return new TunnelDiagnosis(reason, false,
                        "Другой VPN уже включён",
                        "Windows уже направляет весь трафик через другое VPN-подключение. Beltelio не меняет его интерфейс, маршруты или DNS и поэтому сейчас работает в безопасном режиме «Только браузер».",
                        "Чтобы включить «Весь трафик» в Beltelio, сначала отключите другой VPN и нажмите «Повторить». Удалять его приложение или адаптер не нужно.",
                        TunnelFixKind.Retry, null,
                        "уже включён другой VPN", null, null, null, null);

                // Any reason without its own case, not only Unknown, is reported as Unknown, so
                // the returned Reason can differ from the argument.
                default: // TunnelBlockReason.Unknown
                    return new TunnelDiagnosis(TunnelBlockReason.Unknown, false,
                        "Соединение прервано",
                        "Фоновая часть Beltelio остановилась сама. Обычно её закрывает антивирус или нехватка памяти на компьютере.",
                        "Нажмите «Повторить». Если это повторяется — напишите в поддержку прямо отсюда: журнал приложится сам, и причина будет видна сразу.",
                        TunnelFixKind.Retry, null,
                        "фоновая часть программы остановилась", null, null, null, null);
            }
        }
    }
}
