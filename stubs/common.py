# Shared helpers for GALVENO's stand-ins (not part of any real Windows tool): where the data
# files are, Mono's emulated registry files, and numeric version comparison.
import json
import os
import re
import xml.etree.ElementTree as ElementTree
from xml.sax.saxutils import escape

STUBS = os.path.dirname(os.path.realpath(__file__))
UNINSTALL = r"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"


def data_dir():
    """GALVENO_STUBS when set (tests point it at a copy), else this stubs/ folder."""
    return os.environ.get("GALVENO_STUBS") or STUBS


def load(name):
    with open(os.path.join(data_dir(), name), encoding="utf-8") as file:
        return json.load(file)


# Mono keeps HKCU under $HOME/.mono/registry/CurrentUser and HKLM under
# $MONO_REGISTRY_PATH (default /etc/mono/registry)/LocalMachine, one folder per key, in lower case.
def hkcu(path):
    return os.path.join(os.path.expanduser("~"), ".mono", "registry", "CurrentUser",
                        *path.lower().split("\\"))


def hklm(path):
    root = os.environ.get("MONO_REGISTRY_PATH") or "/etc/mono/registry"
    return os.path.join(root, "LocalMachine", *path.lower().split("\\"))


def read_values(key):
    """Values of one key as {name: (type, text)}; empty when the key has no values.xml."""
    try:
        root = ElementTree.parse(os.path.join(key, "values.xml")).getroot()
    except FileNotFoundError:
        return {}
    return {item.get("name"): (item.get("type"), item.text or "") for item in root}


def write_values(key, values):
    """Writes values.xml exactly as Mono does: string values as type="string", ints as "int"."""
    os.makedirs(key, exist_ok=True)
    text = "<values>\n"
    for name, (kind, value) in values.items():
        text += '<value name="%s"\ntype="%s">%s</value>\n' % (
            escape(name, {'"': "&quot;"}), kind, escape(str(value), {'"': "&quot;"}))
    temporary = os.path.join(key, "values.xml.tmp")
    with open(temporary, "w", encoding="utf-8") as file:
        file.write(text + "</values>\n")
    os.replace(temporary, os.path.join(key, "values.xml"))


def installed_apps():
    """(key folder, values) for each HKCU uninstall entry, sorted by key name."""
    root = hkcu(UNINSTALL)
    names = sorted(os.listdir(root)) if os.path.isdir(root) else []
    return [(os.path.join(root, name), read_values(os.path.join(root, name))) for name in names]


def version_key(text):
    """Sort key for "1.2.3", "v1.2", "1.2.3-beta+build"; None when not a dotted number.
    Trailing zero parts are dropped so 1.2 equals 1.2.0; a pre-release sorts before its release."""
    match = re.fullmatch(r"[vV]?([0-9]+(?:\.[0-9]+)*)(?:-([0-9A-Za-z.-]+))?(?:\+[0-9A-Za-z.-]+)?",
                         (text or "").strip())
    if not match:
        return None
    numbers = [int(part) for part in match.group(1).split(".")]
    while len(numbers) > 1 and numbers[-1] == 0:
        numbers.pop()
    return (tuple(numbers), match.group(2) is None, match.group(2) or "")
