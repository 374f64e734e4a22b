/*
 * Runs a console entry point that draws a random session number, passes it to GetConsultarSAT on a
 * new ClassCONN instance, and prints the returned string before waiting for input.
 */
using System;
using CalsaTro;

namespace ConsoleApp2
{
    class Program
    {
        static void Main(string[] args)
        {
            string cupom = "<CFe><infCFe versaoDadosEnt=\"0.07\"><ide><CNPJ>11222333000181</CNPJ><signAC>SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT</signAC><numeroCaixa>001</numeroCaixa></ide><emit><CNPJ>11222333000181</CNPJ><IE>111111111111</IE><IM>12345</IM><cRegTribISSQN>3</cRegTribISSQN><indRatISSQN>N</indRatISSQN></emit><dest><xNome>NAO INFORMADO</xNome></dest><det nItem=\"1\"><prod><cProd>001</cProd><xProd>SUCO TANG DE MARACUJA</xProd><NCM>21069010</NCM><CFOP>5102</CFOP><uCom>UN</uCom><qCom>1.0000</qCom><vUnCom>0.98</vUnCom><indRegra>A</indRegra><vDesc>0.00</vDesc></prod><imposto><ICMS><ICMSSN102><Orig>0</Orig><CSOSN>102</CSOSN></ICMSSN102></ICMS><PIS><PISSN><CST>49</CST></PISSN></PIS><COFINS><COFINSSN><CST>49</CST></COFINSSN></COFINS></imposto></det><total><vCFeLei12741>0.31</vCFeLei12741></total><pgto><MP><cMP>01</cMP><vMP>0.98</vMP></MP></pgto><infAdic><infCpl>Val. Aprox. Tributos: Federais R$ 0.13 Estaduais R$ 0.18 Municipais R$ 0 Fonte: IBPT F3W1D7 (Conforme Lei Fed.12.741/2012)</infCpl></infAdic></infCFe></CFe>";

            // Random.Next(9999) excludes its upper bound, so the session number ranges from 0 to
            // 9998; a new Random is created for this single draw.
            int numeroSessao = new Random().Next(9999);

            ClassCONN sat = new ClassCONN();
            string resultado = sat.GetConsultarSAT(numeroSessao);

            Console.WriteLine(resultado);
            // Console.Read blocks until input arrives, so the printed result stays visible before
            // Main returns.
            Console.Read();
        }
    }
}
