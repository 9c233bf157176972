#!/usr/bin/env python3
"""Writes stand-ins for the four AI models (the real ones can't be had here).

Each is a plain ONNX graph, hand-encoded as protobuf (standard library only),
with the input/output names and shapes its caller in src/ uses, computing
something simple, and padded to the exact byte size AiParts (src/AiParts.cs)
checks for:
  isnet_general_use.onnx      input[1,3,1024,1024] (rgb/255-0.5) -> mask[1,1,1024,1024] = channel mean + 0.5
  realesr_general_x4v3.onnx   input[1,3,128,128] -> output[1,3,512,512], 4x linear Resize
  scunet_color_real_psnr.onnx input[1,3,320,320] -> output[1,3,320,320], 3x3 box blur (Conv whose
                              weights are external data at the start of the .onnx.data file)
  lama_fp32.onnx              image[1,3,512,512] 0..1, mask[1,1,512,512] 0/1 -> output[1,3,512,512] 0..255:
                              the hole filled with the mean of the known pixels around it (255x255 box)
Padding is a metadata_props entry appended at the end of the ModelProto.

Usage: python3 make_models.py OUTDIR   (writes OUTDIR/models/...; files already of the right size are kept)
"""
import os
import struct
import sys

# Sizes from src/AiParts.cs (LamaSize, UpscaleSize, BgSize, DnGraphSize, DnDataSize).
LAMA, UPSCALE, BG, DN_GRAPH, DN_DATA = 208044816, 4876654, 178648008, 3798678, 73138176

# --- protobuf wire format ---
def varint(n):
    n &= (1 << 64) - 1
    out = bytearray()
    while True:
        b = n & 0x7F
        n >>= 7
        out.append(b | (0x80 if n else 0))
        if not n:
            return bytes(out)

def key(field, wire): return varint(field << 3 | wire)
def num(field, n): return key(field, 0) + varint(n)
def msg(field, body): return key(field, 2) + varint(len(body)) + body
def text(field, s): return msg(field, s.encode())

# --- ONNX messages (field numbers from onnx.proto) ---
def attr(name, v):
    a = text(1, name)
    if isinstance(v, float): return a + key(2, 5) + struct.pack('<f', v) + num(20, 1)      # FLOAT
    if isinstance(v, int): return a + num(3, v) + num(20, 2)                               # INT
    if isinstance(v, str): return a + text(4, v) + num(20, 3)                              # STRING
    return a + b''.join(num(8, i) for i in v) + num(20, 7)                                 # INTS

def node(op, ins, outs, **attrs):
    return (b''.join(text(1, i) for i in ins) + b''.join(text(2, o) for o in outs) +
            text(3, outs[0]) + text(4, op) + b''.join(msg(5, attr(k, v)) for k, v in attrs.items()))

def tensor(name, dims, values, int64=False):
    raw = struct.pack('<%d%s' % (len(values), 'q' if int64 else 'f'), *values)
    return b''.join(num(1, d) for d in dims) + num(2, 7 if int64 else 1) + text(8, name) + msg(9, raw)

def external_tensor(name, dims, location, offset, length):
    entry = lambda k, v: msg(13, text(1, k) + text(2, str(v)))
    return (b''.join(num(1, d) for d in dims) + num(2, 1) + text(8, name) +
            entry('location', location) + entry('offset', offset) + entry('length', length) + num(14, 1))

def value(name, dims):                       # ValueInfoProto of a float tensor
    shape = b''.join(msg(1, num(1, d)) for d in dims)
    return text(1, name) + msg(2, msg(1, num(1, 1) + msg(2, shape)))

def model(name, nodes, inits, inputs, outputs):
    g = (b''.join(msg(1, n) for n in nodes) + text(2, name) + b''.join(msg(5, t) for t in inits) +
         b''.join(msg(11, value(*i)) for i in inputs) + b''.join(msg(12, value(*o)) for o in outputs))
    return (num(1, 8) + text(2, 'make_models.py') + text(6, 'Stand-in for ' + name + ', not the real model.') +
            msg(7, g) + msg(8, num(2, 17)))          # ir_version 8, opset 17 (default domain)

def padding(base_len, size):
    """Header of a metadata_props entry {"padding": n spaces} making the file exactly size bytes; returns (header, n)."""
    for n in range(size - base_len - 32, size - base_len + 1):
        if n < 0: continue
        head = text(1, 'padding') + key(2, 2) + varint(n)
        head = key(14, 2) + varint(len(head) + n) + head
        if base_len + len(head) + n == size:
            return head, n
    raise SystemExit('cannot pad to %d bytes' % size)

# --- the four graphs ---
def bg():
    return model('isnet_general_use', [
        node('ReduceMean', ['input'], ['mean'], axes=[1], keepdims=1),
        node('Add', ['mean', 'half'], ['mask'])],                       # input is rgb-0.5: mask back in 0..1
        [tensor('half', [], [0.5])], [('input', [1, 3, 1024, 1024])], [('mask', [1, 1, 1024, 1024])])

def upscale():
    return model('realesr_general_x4v3', [
        node('Resize', ['input', '', 'scales'], ['output'], mode='linear')],
        [tensor('scales', [4], [1, 1, 4, 4])], [('input', [1, 3, 128, 128])], [('output', [1, 3, 512, 512])])

def denoise(data_name):
    return model('scunet_color_real_psnr', [
        node('Conv', ['input', 'W'], ['output'], group=3, kernel_shape=[3, 3], pads=[1, 1, 1, 1])],
        [external_tensor('W', [3, 1, 3, 3], data_name, 0, 27 * 4)],
        [('input', [1, 3, 320, 320])], [('output', [1, 3, 320, 320])])

def lama():
    K, R = 255, 127                                   # box size and reach of the fill
    return model('lama_fp32', [
        node('Sub', ['one', 'mask'], ['keep']),                             # 1 where the pixel is known
        node('Mul', ['image', 'keep'], ['known']),
        node('Concat', ['known', 'keep'], ['both'], axis=1),
        node('AveragePool', ['both'], ['bh'], kernel_shape=[1, K], pads=[0, R, 0, R]),
        node('AveragePool', ['bh'], ['box'], kernel_shape=[K, 1], pads=[R, 0, R, 0]),
        node('Split', ['box', 'split'], ['bsum', 'bcnt'], axis=1),
        node('ReduceMean', ['known'], ['gsum'], axes=[2, 3], keepdims=1),   # global mean of known pixels,
        node('ReduceMean', ['keep'], ['gcnt'], axes=[2, 3], keepdims=1),    # used where the box sees none
        node('Add', ['gcnt', 'tiny'], ['gcnt1']),
        node('Div', ['gsum', 'gcnt1'], ['gmean']),
        node('Mul', ['gmean', 'eps'], ['gw']),
        node('Add', ['bsum', 'gw'], ['fnum']),
        node('Add', ['bcnt', 'eps'], ['fden']),
        node('Div', ['fnum', 'fden'], ['fill']),
        node('Mul', ['fill', 'mask'], ['hole']),
        node('Add', ['known', 'hole'], ['out01']),
        node('Mul', ['out01', 'k255'], ['output'])],                        # 0..255, as the real LaMa export
        [tensor('one', [], [1.0]), tensor('tiny', [], [1e-6]), tensor('eps', [], [1e-3]),
         tensor('k255', [], [255.0]), tensor('split', [2], [3, 1], int64=True)],
        [('image', [1, 3, 512, 512]), ('mask', [1, 1, 512, 512])], [('output', [1, 3, 512, 512])])

# --- writing ---
def write(path, size, body=b'', pad_with_metadata=True, fill=b' '):
    """Writes body padded to size bytes via path.tmp + rename."""
    if pad_with_metadata:
        head, n = padding(len(body), size)
    else:
        head, n = b'', size - len(body)
    tmp = path + '.tmp'
    with open(tmp, 'wb') as f:
        f.write(body + head)
        chunk = fill * (1 << 20)
        while n > 0:
            f.write(chunk[:n])
            n -= len(chunk)
    assert os.path.getsize(tmp) == size, path
    os.replace(tmp, path)
    print('wrote %s (%d bytes)' % (path, size))

def sized(path, size): return os.path.isfile(path) and os.path.getsize(path) == size

def main():
    if len(sys.argv) != 2: raise SystemExit(__doc__)
    d = os.path.join(sys.argv[1], 'models')
    os.makedirs(d, exist_ok=True)
    for name, size, make in [('lama_fp32.onnx', LAMA, lama), ('realesr_general_x4v3.onnx', UPSCALE, upscale),
                             ('isnet_general_use.onnx', BG, bg)]:
        p = os.path.join(d, name)
        if not sized(p, size): write(p, size, make())
    # The denoiser's graph and .data go together (the graph reads its weights from the .data).
    g = os.path.join(d, 'scunet_color_real_psnr.onnx')
    if not (sized(g, DN_GRAPH) and sized(g + '.data', DN_DATA)):
        write(g + '.data', DN_DATA, struct.pack('<27f', *[1 / 9] * 27), pad_with_metadata=False, fill=b'\0')
        write(g, DN_GRAPH, denoise(os.path.basename(g) + '.data'))

if __name__ == '__main__':
    main()
