#!/usr/bin/env python3
"""Stand-in da parte do navegador (native messaging): inicia o ChromeExtensionHost como o navegador
o inicia, escreve uma mensagem (tamanho de 4 bytes na ordem do host, depois o JSON em UTF-8) e
imprime o JSON da resposta, que vem no mesmo formato.
Uso: python3 stubs/navegador.py '{"comando":"ConsultarSAT","numeroSessao":1}'"""
import os
import struct
import subprocess
import sys

host = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "ChromeExtensionHost",
                    "bin", "Debug", "net48", "ChromeExtensionHost.exe")
mensagem = sys.argv[1].encode("utf-8")
saida = subprocess.run(["mono", host], input=struct.pack("=I", len(mensagem)) + mensagem,
                       stdout=subprocess.PIPE, check=True).stdout
tamanho, = struct.unpack("=I", saida[:4])
print(saida[4:4 + tamanho].decode("utf-8"))
