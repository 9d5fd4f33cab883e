# Makes ku100.bin, the plug-in's per-ear impulse responses (read by Ears.Load), from a spherical head:
# a stand-in for the measured set, which is not available here. Run: python3 ku100.py
# Grid: rows = elevations -90..90 every 15 deg, cols = azimuths every 15 deg from straight ahead (+z)
# turning toward the left (-x), as Ears.Blend reads them. Per ear, the delay follows Woodworth's
# spherical head (interaural difference r/c * (theta + sin theta)) and the tone a one-pole/one-zero
# head-shadow filter (Brown & Duda 1998): the ear facing the source brighter, the shadowed ear duller.
import math, struct, zlib

RATE, N, R, C = 48000, 32, 0.0875, 343.0            # Hz, taps (multiple of 8), head radius m, speed of sound m/s
HEIGHTS = list(range(-90, 91, 15))
COLS = 24

def ear(direction, side):
    """(delay in samples, taps in time order) for the ear on side -1 (left, -x) or +1 (right, +x)."""
    cos_a = max(-1.0, min(1.0, direction[0] * side))  # cosine of the angle between ear axis and source
    a = math.acos(cos_a)
    # Woodworth, per ear, from the head's centre (+ r/c so no delay is negative).
    path = -R * cos_a if a < math.pi / 2 else R * (a - math.pi / 2)
    delay = (R / C + path / C) * RATE
    # Head shadow H(s) = (1 + alpha s/(2 w0)) / (1 + s/(2 w0)), w0 = c/r, by the bilinear transform.
    alpha = 1.05 + 0.95 * math.cos(math.radians(math.degrees(a) * 180.0 / 150.0))
    w0, k = C / R, 2.0 * RATE
    b0, b1 = 2 * w0 + alpha * k, 2 * w0 - alpha * k
    a0, a1 = 2 * w0 + k, 2 * w0 - k
    taps, x1, y1 = [], 0.0, 0.0
    for t in range(N):
        x = 1.0 if t == 0 else 0.0
        y = (b0 * x + b1 * x1 - a1 * y1) / a0
        x1, y1 = x, y
        # The last 8 taps fade out with a raised cosine.
        taps.append(y * (1.0 if t < N - 8 else 0.5 + 0.5 * math.cos(math.pi * (t - (N - 8) + 1) / 9.0)))
    return delay, taps

def main():
    rows = len(HEIGHTS)
    filters = {-1: [], 1: []}
    for el in HEIGHTS:
        for col in range(COLS):
            phi, e = math.radians(col * 360.0 / COLS), math.radians(el)
            d = (-math.sin(phi) * math.cos(e), math.sin(e), math.cos(phi) * math.cos(e))
            for side in (-1, 1):
                filters[side].append(ear(d, side))
    allf = filters[-1] + filters[1]                    # left ears first, index row * cols + col
    k = len(allf)
    scale = max(abs(v) for _, taps in allf for v in taps) / 32767.0
    delays = b"".join(struct.pack("<f", dl) for dl, _ in allf)
    planar = bytes(delays[4 * i + j] for j in range(4) for i in range(k))
    hi, lo = bytearray(), bytearray()
    for t in range(N):                                  # tap by tap in time order, each against the previous filter
        prev = 0
        for _, taps in allf:
            v = int(round(taps[t] / scale))
            d = (v - prev + 32768) % 65536 - 32768
            z = ((d << 1) ^ (d >> 15)) & 0xFFFF
            hi.append(z >> 8); lo.append(z & 0xFF)
            prev = v
    body = struct.pack("<4if", RATE, rows, COLS, N, scale) + struct.pack("<%df" % rows, *HEIGHTS) + planar + bytes(hi) + bytes(lo)
    pack = zlib.compressobj(9, zlib.DEFLATED, -15)
    with open(__file__.rsplit(".", 1)[0] + ".bin", "wb") as f:
        f.write(b"KU4F" + pack.compress(body) + pack.flush())

main()
