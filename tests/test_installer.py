"""Tests of the packed installer, run as a user runs it: mono on the built exe, the window driven
with xdotool on the display in DISPLAY, HOME set to a temporary folder. Run ./build.sh first."""
import ctypes, json, os, shutil, signal, socket, struct, subprocess, sys, tempfile, time, unittest
import urllib.request
from pathlib import Path

ROOT = Path(__file__).resolve().parents[1]
SETUP = ROOT / "build" / "LoginAutoPro_Setup.exe"
STUB = ROOT / "build" / "bin" / "SetupStubLoginAuto.exe"
PAYLOAD = ROOT / "build" / "payload"
REGISTRY = ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/loginautopro/values.xml"
BACKEND = "http://127.0.0.1:18950/"
sys.path.insert(0, str(ROOT / "stubs"))
from pack import pack

INSTALL = "^B.*U C.*I .*T$"
STATUS = "^S.*n s.*ng c.*i"
ERROR_BOX = "^C.*i .*t LoginAuto Pro$"
# One connection held for the whole run: Xvfb resets when its last client leaves, and a mono
# started meanwhile fails with "Could not open display".
DISPLAY_HELD = ctypes.CDLL("libX11.so.6").XOpenDisplay(None)


def wait(condition, timeout=30):
    end = time.time() + timeout
    while time.time() < end:
        value = condition()
        if value:
            return value
        time.sleep(0.2)
    raise AssertionError("timed out waiting for " + condition.__name__)


def backend_pid():
    try:
        with urllib.request.urlopen(BACKEND, timeout=2) as r:
            return json.load(r)["pid"]
    except OSError:
        return None


def port_free():
    with socket.socket() as s:
        return s.connect_ex(("127.0.0.1", 18950)) != 0


def xdotool(*args):
    return subprocess.run(["xdotool", *args], capture_output=True, text=True).stdout.strip()


def window(pattern):
    return wait(lambda: xdotool("search", "--name", pattern).split("\n")[0])


def click(pattern, x=10, y=10):
    xdotool("mousemove", "--window", window(pattern), str(x), str(y), "click", "1")


class Installer(unittest.TestCase):
    def setUp(self):
        self.tmp = Path(tempfile.mkdtemp())
        self.addCleanup(shutil.rmtree, self.tmp, True)
        self.home = self.tmp / "home"
        self.home.mkdir()
        self.install_dir = self.home / ".local/share/Programs/LoginAuto Pro"
        self.out = self.tmp / "out.txt"
        self.env = dict(os.environ, HOME=str(self.home), PATH=f"{ROOT / 'stubs'}:{os.environ['PATH']}")
        self.addCleanup(self.stop_backend)

    def stop_backend(self):
        try:
            urllib.request.urlopen(urllib.request.Request(BACKEND + "api/system/shutdown", b"{}"), timeout=2)
        except OSError:
            pass
        wait(port_free)

    def run_exe(self, exe, *args):
        return subprocess.run(["mono", str(exe), *args], env=self.env, timeout=60).returncode

    def start(self, exe):
        with open(self.out, "a") as out:
            p = subprocess.Popen(["mono", str(exe)], env=self.env, stdout=out, stderr=subprocess.STDOUT)
        self.addCleanup(p.kill)
        return p

    def install(self):
        p = self.start(SETUP)
        click(INSTALL)
        self.assertEqual(p.wait(60), 0)

    def assert_payload_in(self, folder):
        for f in PAYLOAD.rglob("*.*"):
            self.assertEqual((folder / f.relative_to(PAYLOAD)).read_bytes(), f.read_bytes())

    def app_started_from(self, folder):
        wait(lambda: f"LoginAutoPro started from {folder}\n" in self.out.read_text())

    def test_headless_extract_writes_the_payload_and_refuses_a_bare_stub(self):
        out = self.tmp / "out"
        self.assertEqual(self.run_exe(SETUP, f"--headless-test-extract={out}"), 0)
        self.assert_payload_in(out)
        self.assertEqual((out / "Uninstall_LoginAuto_Pro.exe").read_bytes(), STUB.read_bytes())
        self.assertEqual(self.run_exe(STUB, f"--headless-test-extract={self.tmp / 'bare'}"), 2)
        self.assertFalse((self.tmp / "bare").exists())

    def test_extraction_rules(self):
        exe, out = self.tmp / "rules.exe", self.tmp / "out"
        pack(STUB, exe, [("sub\\back.txt", b"b"), ("/lead.txt", b"l"), ("../escape.txt", b"e"), ("empty/", b""),
                         ("runtime/same.bin", b"new!"), ("runtime/other.bin", b"longer")])
        (out / "runtime").mkdir(parents=True)
        (out / "runtime/same.bin").write_bytes(b"old!")
        (out / "runtime/other.bin").write_bytes(b"old")
        self.assertEqual(self.run_exe(exe, f"--headless-test-extract={out}"), 0)
        self.assertEqual((out / "sub/back.txt").read_bytes(), b"b")
        self.assertEqual((out / "lead.txt").read_bytes(), b"l")
        self.assertFalse((self.tmp / "escape.txt").exists())
        self.assertTrue((out / "empty").is_dir())
        self.assertEqual((out / "runtime/same.bin").read_bytes(), b"old!")
        self.assertEqual((out / "runtime/other.bin").read_bytes(), b"longer")

    def test_install_into_the_default_folder(self):
        self.install_dir.mkdir(parents=True)
        (self.install_dir / "LoginAutoPro.exe.old_1").write_bytes(b"left over")
        self.install()
        self.assert_payload_in(self.install_dir)
        self.assertFalse((self.install_dir / "LoginAutoPro.exe.old_1").exists())
        registry = (self.home / REGISTRY).read_text()
        for value in ("InstallLocation", "DisplayIcon", "UninstallString"):
            self.assertIn(f'<value name="{value}"', registry)
        self.assertIn(f"{self.install_dir}/Uninstall_LoginAuto_Pro.exe", registry)
        self.app_started_from(self.install_dir)
        wait(backend_pid)

    def test_chosen_folder_gets_the_program_folder_appended(self):
        p = self.start(SETUP)
        click("^Ch.*c\\.\\.\\.$")
        click("^Browse For Folder$", 100, 87)  # the "Personal" node, that is $HOME
        click("^OK$")
        click(INSTALL)
        self.assertEqual(p.wait(60), 0)
        self.app_started_from(self.home / "LoginAuto Pro")
        # a typed folder gets it too, so uninstall does not delete the folder typed
        p = self.start(SETUP)
        click("^" + str(self.install_dir))
        xdotool("key", "ctrl+a", "type", str(self.tmp))
        click(INSTALL)
        self.assertEqual(p.wait(60), 0)
        self.app_started_from(self.tmp / "LoginAuto Pro")

    def test_open_button_after_install_starts_the_app(self):
        p = self.start(SETUP)
        status = window(STATUS)
        click("ngay LoginAuto Pro sau")
        click(INSTALL)
        wait(lambda: "Đã cài đặt thành công" in xdotool("getwindowname", status))
        self.assertNotIn("LoginAutoPro started", self.out.read_text())
        click("HO.*N T.*T & M")
        self.assertEqual(p.wait(30), 0)
        self.app_started_from(self.install_dir)

    def test_failed_install_shows_the_error_and_offers_a_retry(self):
        damaged = self.tmp / "damaged.exe"
        damaged.write_bytes(SETUP.read_bytes()[:-16] + struct.pack("<Q", 100) + b"LA2026OK")
        for exe, reason in ((STUB, "LA2026OK"), (damaged, "không hợp lệ")):
            with self.subTest(exe.name):
                p = self.start(exe)
                status = window(STATUS)
                # the retry button is enabled again and runs the install again
                for button in (INSTALL, "^TH.* L.*I C.*I .*T$"):
                    click(button)
                    window(ERROR_BOX)
                    click("^OK$")
                    wait(lambda: not xdotool("search", "--name", ERROR_BOX))
                    self.assertRegex(xdotool("getwindowname", status), "^Lỗi cài đặt: .*" + reason)
                self.assertFalse(self.install_dir.exists())
                p.kill()
                p.wait()

    # without cmd.exe on PATH only the shutdown call can stop the backend
    def test_second_install_shuts_the_running_backend_down(self):
        self.env["PATH"] = os.environ["PATH"]
        self.install()
        first = wait(backend_pid)
        self.install()
        self.assertNotEqual(wait(backend_pid), first)
        self.assertFalse(Path(f"/proc/{first}").exists())

    def test_install_kills_a_listener_that_ignores_the_shutdown_call(self):
        deaf = subprocess.Popen([sys.executable, "-c", "import socket, time; s = socket.socket(); "
                                 "s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1); s.bind(('127.0.0.1', 18950)); s.listen(); time.sleep(120)"])
        self.addCleanup(deaf.kill)
        wait(lambda: not port_free())
        self.install()
        self.assertEqual(deaf.wait(10), -signal.SIGKILL)
        wait(backend_pid)

    def test_silent_uninstall_removes_what_the_install_made(self):
        for name, args in (("Uninstall_LoginAuto_Pro.exe", ["/S"]), ("Remover.exe", ["--uninstall", "--silent"])):
            with self.subTest(name):
                self.install()
                wait(backend_pid)
                lnk = self.home / "Desktop/LoginAuto Pro.lnk"
                lnk.parent.mkdir(exist_ok=True)
                lnk.write_bytes(b"")
                exe = self.install_dir / name
                if not exe.exists():
                    shutil.copy(self.install_dir / "Uninstall_LoginAuto_Pro.exe", exe)
                self.assertEqual(self.run_exe(exe, *args), 0)
                wait(lambda: not self.install_dir.exists(), 10)
                self.assertFalse(lnk.exists())
                self.assertFalse((self.home / REGISTRY).exists())
                self.assertTrue(port_free())

    def test_uninstall_asks_first(self):
        self.install()
        exe = self.install_dir / "Uninstall_LoginAuto_Pro.exe"
        p = self.start(exe)
        window("^G.* C.*i .*t LoginAuto Pro$")
        click("^No$")
        self.assertEqual(p.wait(30), 0)
        self.assertTrue(exe.exists())
        self.assertTrue((self.home / REGISTRY).exists())
        p = self.start(exe)
        click("^Yes$")
        click("^OK$")
        self.assertEqual(p.wait(30), 0)
        wait(lambda: not self.install_dir.exists(), 10)
        self.assertFalse((self.home / REGISTRY).exists())


if __name__ == "__main__":
    unittest.main()
