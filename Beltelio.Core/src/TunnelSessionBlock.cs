/*
 * Keeps in-memory, lock-guarded state that suspends tunnel attempts after failures.
 * TunnelSessionBlock latches on DriverInstallFailed with the failure's codes and tick. It then
 * skips every manual attempt until Clear and automatic attempts for thirty minutes, and builds the
 * reboot diagnosis naming the first code. TunnelPromptDeclinedHold latches after a declined driver
 * prompt and skips only automatic attempts.
 */
using System;
using System.Globalization;

namespace Beltelio.Core
{
    // Сеансовая блокировка tun для режима «Весь трафик».
    public sealed class TunnelSessionBlock
    {
        private readonly object _sync = new object();
        private bool _active;
        private string _codes;
        /// <summary>
        /// Millisecond tick supplied by the caller. Ages are computed by unchecked subtraction, so
        /// a tick counter that wraps still gives the right difference.
        /// </summary>
        private int _tick;
        private int _count;

        /// <summary>
        /// Thirty minutes in milliseconds, that is 1,800,000.
        /// </summary>
        public const int AutoRetryAfterMs = 30 * 60 * 1000;
        public static bool Applies(TunnelBlockReason reason)
        {
            return reason == TunnelBlockReason.DriverInstallFailed;
        }

        // codes — коды через запятую; пустые хранятся как null.
        public bool Note(TunnelBlockReason reason, string codes, int nowTick)
        {
            // Any other reason leaves the state unchanged and returns false.
            if (!Applies(reason))
                return false;
            lock (_sync)
            {
                _active = true;
                // Each note overwrites codes and tick with the latest failure, while _count keeps
                // growing until Clear.
                _codes = String.IsNullOrEmpty(codes) ? null : codes;
                _tick = nowTick;
                _count++;
            }
            return true;
        }

        public void Clear()
        {
            lock (_sync)
            {
                // _tick is left as it is; it is only read while the block is active.
                _active = false;
                _codes = null;
                _count = 0;
            }
        }

        public bool IsActive { get { lock (_sync) return _active; } }

        public string Codes { get { lock (_sync) return _codes; } }
        public int Count { get { lock (_sync) return _count; } }

        public int AgeMs(int nowTick)
        {
            // Returns -1 when not active. Example: noted at tick 1000 and asked at 61000, the age
            // is 60000.
            lock (_sync)
                return _active ? unchecked(nowTick - _tick) : -1;
        }

        public bool ShouldSkipAttempt(bool manual, int nowTick)
        {
            lock (_sync)
            {
                // While the block is active, manual attempts are always skipped. Automatic
                // attempts are skipped only while the age is from 0 to just under thirty minutes.
                // A negative age lets the attempt run.
                if (!_active)
                    return false;
                if (manual)
                    return true;
                int age = unchecked(nowTick - _tick);
                return age >= 0 && age < AutoRetryAfterMs;
            }
        }

        public TunnelDiagnosis Describe()
        {
            return Describe(Codes);
        }
        // Первый непустой код из списка.
        public static string FirstCode(string codes)
        {
            // Example: " , 0x1, 5" gives "0x1"; a list holding only blanks gives null.
            if (String.IsNullOrEmpty(codes)) return null;
            foreach (string part in codes.Split(','))
            {
                string code = part.Trim();
                if (code.Length > 0) return code;
            }
            return null;
        }
        private static string CodeSuffix(string codes)
        {
            string code = FirstCode(codes);
            return code == null ? String.Empty : " (код " + code + ")";
        }

        public static string ShortText(string codes)
        {
            return "драйвер сетевого адаптера не установился" + CodeSuffix(codes);
        }

        public static string HonestText(string codes)
        {
            return "Драйвер сетевого адаптера не установился" + CodeSuffix(codes) +
                   ". Перезагрузите компьютер и попробуйте снова; пока работает режим «Только браузер».";
        }
        /// <summary>
        /// Uses the same reason and Reboot fix as the DriverInstallFailed case of
        /// TunnelCapability.Describe, with driver wording and the first code appended. Example:
        /// codes " ,42" adds " (код 42)".
        /// </summary>
        public static TunnelDiagnosis Describe(string codes)
        {
            return new TunnelDiagnosis(
                TunnelBlockReason.DriverInstallFailed, false,
                "Драйвер сетевого адаптера не установился",
                "Windows не установила драйвер сетевого адаптера Beltelio" + CodeSuffix(codes) +
                ". Так бывает, когда антивирус блокирует установку сетевых компонентов или прошлая установка драйвера не завершилась. До перезагрузки программа больше не пробует включить «Весь трафик» сама.",
                "Перезагрузите компьютер и попробуйте снова — после перезагрузки нажмите «Проверить ещё раз». Пока работает режим «Только браузер»: он защищает браузеры, остальные программы идут напрямую. Если после перезагрузки повторится — напишите в поддержку прямо отсюда: журнал приложится сам.",
                TunnelFixKind.Reboot, null, ShortText(codes), null, null, null, null);
        }
    }

    // Удержание после отказа в запросе на установку сетевого адаптера:
    // пока оно активно, пропускаются только автоматические попытки.
    public sealed class TunnelPromptDeclinedHold
    {
        private readonly object _sync = new object();
        private bool _active;
        private int _count;

        /// <summary>
        /// Repeated notes keep the hold active and raise the count.
        /// </summary>
        public void Note()
        {
            lock (_sync)
            {
                _active = true;
                _count++;
            }
        }

        // Возвращает, было ли что снимать.
        public bool Clear()
        {
            lock (_sync)
            {
                bool changed = _active;
                _active = false;
                _count = 0;
                return changed;
            }
        }

        public bool IsActive { get { lock (_sync) return _active; } }

        public int Count { get { lock (_sync) return _count; } }

        public bool ShouldSkipAttempt(bool manual)
        {
            // Manual attempts always run, and automatic ones are skipped while the hold is active.
            lock (_sync) return _active && !manual;
        }

        public static string SkipLine(string source, int count)
        {
            // Example: a null source and count 2 give "tun_driver_prompt skip source=unknown
            // count=2".
            return "tun_driver_prompt skip source=" + (String.IsNullOrEmpty(source) ? "unknown" : source) +
                   " count=" + count.ToString(CultureInfo.InvariantCulture);
        }

        public static string ClearedLine(string why)
        {
            return "tun_driver_prompt hold_cleared why=" + why;
        }
    }
}
