#!/usr/bin/env bash
# Starts one of the programs with what it needs from stubs/:
#   bash run.sh brirabex | brirabex-admin | drayage-service [program flags...]
# Started on 127.0.0.1 first (each port overridable by its variable): the MongoDB stand-in (MONGO_PORT, 27217), the
# platform API stand-in (PLATFORM_PORT, 5081), the model server stand-in (MODEL_PORT, 8011) and the install host
# stand-in (INSTALL_PORT, 5443: install lookup, data relay, Microsoft sign-in, used by --connect). A profile is made
# under .data/ (the connection file, host-settings.json) and the program runs, under Xvfb when there is no display.
# Everything started here is stopped when the program exits.
set -euo pipefail
cd "$(dirname "$0")"
program=${1:?usage: bash run.sh brirabex|brirabex-admin|drayage-service [flags...]}; shift
root=$PWD
data=${BRIRABEX_DATA:-$root/.data}
mongo_port=${MONGO_PORT:-27217}
platform_port=${PLATFORM_PORT:-5081}
model_port=${MODEL_PORT:-8011}
install_port=${INSTALL_PORT:-5443}

case "$program" in
  brirabex) out=BriraBex.User/bin/Debug/net10.0; dll=brirabex.dll; profile=drayage ;;
  brirabex-admin) out=BriraBex.Admin/bin/Debug/net10.0; dll=brirabex-admin.dll; profile=drayage-admin ;;
  drayage-service) out=service/bin/Debug/net10.0; dll=drayage-service.dll; profile=drayage-service ;;
  *) echo "unknown program '$program'" >&2; exit 2 ;;
esac

dotnet build BriraBex.slnx -nologo -v q >/dev/null
# The install host's https certificate must be trusted by this machine (MSAL takes only https authorities).
if [ ! -f /usr/local/share/ca-certificates/ixrito-installhost-localhost.crt ]; then
  if [ "$(id -u)" = 0 ]; then bash stubs/InstallHost/trust-cert.sh; else sudo bash stubs/InstallHost/trust-cert.sh; fi
fi

pids=()
cleanup() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done; wait 2>/dev/null || true; }
trap cleanup EXIT
trap "exit 143" INT TERM
wait_port() { for _ in $(seq 150); do (exec 3<>/dev/tcp/127.0.0.1/"$1") 2>/dev/null && return 0; sleep 0.1; done; echo "nothing listens on $1" >&2; return 1; }

mongo="mongodb://127.0.0.1:$mongo_port/?directConnection=true"
mkdir -p "$data/mongo" "$data/platform" "$data/installhost" "$data/home/.ixrito/$profile"
dotnet stubs/MongoStandIn/bin/Debug/net10.0/MongoStandIn.dll --port "$mongo_port" --dbpath "$data/mongo" & pids+=($!)
dotnet stubs/PlatformApi/bin/Debug/net10.0/platform-api-standin.dll --port "$platform_port" --data "$data/platform" & pids+=($!)
dotnet stubs/ModelServer/bin/Debug/net10.0/model-server-standin.dll --port "$model_port" & pids+=($!)
wait_port "$mongo_port"
dotnet stubs/InstallHost/bin/Debug/net10.0/install-host-standin.dll --port "$install_port" --platform "http://127.0.0.1:$platform_port/" \
  --mongo "$mongo" --data "$data/installhost" & pids+=($!)
wait_port "$platform_port"; wait_port "$model_port"; wait_port "$install_port"
# Once a data folder: the reference data the outside loader would load (the stubs/ReferenceLoader stand-in).
[ -f "$data/reference-loaded" ] || { dotnet stubs/ReferenceLoader/bin/Debug/net10.0/reference-loader-standin.dll --mongo "$mongo" &&
  touch "$data/reference-loaded"; }

# The profile. The shared connection file (DocumentConnection.SharedFile, under HOME) points every module at the
# MongoDB stand-in; host-settings.json (in ~/.ixrito/<profile>, the program's own profile) names the environment and
# points Administration at the platform stand-in.
export HOME="$data/home"
echo "$mongo" > "$HOME/.ixrito/connection"
settings="$HOME/.ixrito/$profile/host-settings.json"
[ -f "$settings" ] || printf '{\n  "host.environment": "dev",\n  "administration.platformUrl": "http://127.0.0.1:%s/"\n}\n' \
  "$platform_port" > "$settings"
# The chat's model server and embeddings; the sign-in's "system browser" (a script that follows the stand-in's redirect).
export IXRITO_CHAT_ENDPOINT="http://127.0.0.1:$model_port/v1" IXRITO_EMBED_URL="http://127.0.0.1:$model_port"
export PATH="$root/stubs/InstallHost/browser:$PATH"

set +e
if [ "$program" = drayage-service ] || [ -n "${DISPLAY:-}" ]; then
  dotnet "$out/$dll" "$@"
else
  xvfb-run -a -s "-screen 0 1280x800x24" dotnet "$out/$dll" "$@"
fi
exit $?
