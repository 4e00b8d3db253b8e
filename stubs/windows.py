#!/usr/bin/env python3
# Stand-in for a Windows PC's registry: `windows.py seed` writes the Windows build and the
# installed apps from stubs/windows.json into Mono's emulated registry. Not a real Windows tool.
import os
import shutil
import sys

sys.dont_write_bytecode = True
sys.path.insert(0, os.path.dirname(os.path.realpath(__file__)))
import common  # noqa: E402


def seed():
    data = common.load("windows.json")
    if "build" in data:
        # Read by WindowsInventory.ReadBuild; other values of this key are kept.
        key = common.hklm(r"SOFTWARE\Microsoft\Windows NT\CurrentVersion")
        values = common.read_values(key)
        build = data["build"]
        for name in ("DisplayVersion", "CurrentBuildNumber"):
            if name in build:
                values[name] = ("string", str(build[name]))
        if "UBR" in build:
            values["UBR"] = ("int", int(build["UBR"]))
        common.write_values(key, values)
    # Apps go under HKCU only: Mono ignores RegistryView, so HKLM entries would be read twice.
    for app in data.get("apps", []):
        key = common.hkcu(common.UNINSTALL + "\\" + app["key"])
        shutil.rmtree(key, ignore_errors=True)
        common.write_values(key, {name: ("string", str(app[name]))
                                  for name in ("DisplayName", "Publisher", "DisplayVersion")
                                  if name in app})


if __name__ == "__main__":
    if sys.argv[1:] != ["seed"]:
        sys.exit("usage: windows.py seed")
    seed()
