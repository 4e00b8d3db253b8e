#!/usr/bin/env python3
# Stand-in for a Windows PC's registry: `windows.py seed` replaces the Windows build and the
# installed apps in Mono's emulated registry with those of stubs/windows.json. Not a real
# Windows tool.
import os
import shutil
import sys

sys.dont_write_bytecode = True
sys.path.insert(0, os.path.dirname(os.path.realpath(__file__)))
import common  # noqa: E402


def seed():
    """Replaces the emulated build values and Uninstall entries with stubs/windows.json's."""
    data = common.load("windows.json")
    build = data.get("build", {})
    # Read by WindowsInventory.ReadBuild; other values of this key are kept.
    key = common.hklm(r"SOFTWARE\Microsoft\Windows NT\CurrentVersion")
    values = common.read_values(key)
    for name in ("DisplayVersion", "CurrentBuildNumber", "UBR"):
        values.pop(name, None)
        if name in build:
            values[name] = ("int", int(build[name])) if name == "UBR" else ("string", str(build[name]))
    common.write_values(key, values)
    # Apps go under HKCU only: Mono ignores RegistryView, so HKLM entries would be read twice.
    shutil.rmtree(common.hkcu(common.UNINSTALL), ignore_errors=True)
    for app in data.get("apps", []):
        common.write_values(common.hkcu(common.UNINSTALL + "\\" + app["key"]),
                            {name: ("string", str(app[name]))
                             for name in ("DisplayName", "Publisher", "DisplayVersion")
                             if name in app})


if __name__ == "__main__":
    if sys.argv[1:] != ["seed"]:
        sys.exit("usage: windows.py seed")
    seed()
