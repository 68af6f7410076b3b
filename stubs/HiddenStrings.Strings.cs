// Stand-in for the hidden-string members of the add-in's Strings class (the scrambled short names
// such as KD() or bD() that MaterialMapWindow calls), which are not part of the source. Like
// akx.bhk, each method returns a placeholder, its own name, in place of the hidden text; nothing
// here decodes anything. CyteVan.Strings derives from this class, so its callers reach these
// members as Strings.KD() and so on.
namespace akx;

public abstract class Strings
{
    protected Strings() { }

    public static string BZ() => nameof(BZ);
    public static string Fc() => nameof(Fc);
    public static string KD() => nameof(KD);
    public static string KE() => nameof(KE);
    public static string KF() => nameof(KF);
    public static string KG() => nameof(KG);
    public static string KH() => nameof(KH);
    public static string KI() => nameof(KI);
    public static string KJ() => nameof(KJ);
    public static string KK() => nameof(KK);
    public static string KL() => nameof(KL);
    public static string KM() => nameof(KM);
    public static string KN() => nameof(KN);
    public static string KO() => nameof(KO);
    public static string KP() => nameof(KP);
    public static string KQ() => nameof(KQ);
    public static string KR() => nameof(KR);
    public static string KS() => nameof(KS);
    public static string KT() => nameof(KT);
    public static string KU() => nameof(KU);
    public static string KV() => nameof(KV);
    public static string KW() => nameof(KW);
    public static string KX() => nameof(KX);
    public static string KY() => nameof(KY);
    public static string KZ() => nameof(KZ);
    public static string Kd() => nameof(Kd);
    public static string Ke() => nameof(Ke);
    public static string Kf() => nameof(Kf);
    public static string Kg() => nameof(Kg);
    public static string Kh() => nameof(Kh);
    public static string Ki() => nameof(Ki);
    public static string Kj() => nameof(Kj);
    public static string Kk() => nameof(Kk);
    public static string Kl() => nameof(Kl);
    public static string Km() => nameof(Km);
    public static string Kn() => nameof(Kn);
    public static string Ko() => nameof(Ko);
    public static string Kp() => nameof(Kp);
    public static string Kq() => nameof(Kq);
    public static string Kr() => nameof(Kr);
    public static string Ks() => nameof(Ks);
    public static string Kt() => nameof(Kt);
    public static string Ku() => nameof(Ku);
    public static string Kv() => nameof(Kv);
    public static string Kw() => nameof(Kw);
    public static string Kx() => nameof(Kx);
    public static string Ky() => nameof(Ky);
    public static string Kz() => nameof(Kz);
    public static string aX() => nameof(aX);
    public static string bD() => nameof(bD);
    public static string bL() => nameof(bL);
    public static string bM() => nameof(bM);
    public static string bl() => nameof(bl);
    public static string cY() => nameof(cY);
    public static string cr() => nameof(cr);
    public static string dZ() => nameof(dZ);
    public static string dz() => nameof(dz);
    public static string fR() => nameof(fR);
    public static string gT() => nameof(gT);
    public static string hs() => nameof(hs);
    public static string kA() => nameof(kA);
    public static string kB() => nameof(kB);
    public static string kC() => nameof(kC);
    public static string kD() => nameof(kD);
    public static string kE() => nameof(kE);
    public static string kF() => nameof(kF);
    public static string kG() => nameof(kG);
    public static string kH() => nameof(kH);
    public static string kI() => nameof(kI);
    public static string kJ() => nameof(kJ);
    public static string kK() => nameof(kK);
    public static string kL() => nameof(kL);
    public static string kM() => nameof(kM);
    public static string ka() => nameof(ka);
    public static string kb() => nameof(kb);
    public static string kc() => nameof(kc);
    public static string kd() => nameof(kd);
    public static string ke() => nameof(ke);
    public static string kf() => nameof(kf);
    public static string kg() => nameof(kg);
    public static string kh() => nameof(kh);
    public static string ki() => nameof(ki);
    public static string kj() => nameof(kj);
    public static string kk() => nameof(kk);
    public static string kl() => nameof(kl);
}
