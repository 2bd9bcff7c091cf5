#!/usr/bin/env bash
# Stand-in for a Kafka broker: librdkafka's mock cluster (-X test.mock.num.brokers=1) inside Debian's kcat,
# which consumes the log topic. Prints the mock's bootstrap address, then each message that arrives with its key.
# Usage: stubs/kafka-broker.sh [topic]
set -euo pipefail
topic=${1:-log-events-example}
command -v kcat >/dev/null || { apt-get update -qq && apt-get install -y -qq kcat >/dev/null; }
kcat -b mock -X test.mock.num.brokers=1 -X auto.offset.reset=earliest -u -G log-reader -f 'key=%k %s\n' "$topic" \
  2> >(sed -un 's/.*replaced with \(.*\)$/bootstrap servers: \1/p')
