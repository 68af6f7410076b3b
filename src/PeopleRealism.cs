/*
 * Holds the fixed Portuguese instruction block for adding people who look photographed on site. It
 * covers adult height against door height (1.60–1.85 m against about 2.10 m), anatomy, skin,
 * clothing, lighting, focus, occlusion, one to four distinct people and forbidden looks. Rules
 * exposes that block and is appended at the end of PhotographicStyle.InteriorRule; Custom builds a
 * separate sentence for a user-described person.
 */
namespace CyteVan;

/// <summary>
/// Instruções para colocar pessoas numa imagem com realismo fotográfico. O mesmo
/// texto serve a todos os provedores: a qualidade não pode depender de qual modelo
/// o usuário escolheu, já que o pedido é só que a cena pareça fotografada de verdade.
/// </summary>
internal static class PeopleRealism
{
    private const string Realism =
        "As pessoas devem parecer FOTOGRAFADAS no local, não inseridas nem desenhadas. "
        + "Siga todas as regras:\n"
        + "- Escala: adultos com altura real, cerca de 1,60 a 1,85 m, comparada a portas "
        + "(cerca de 2,10 m), bancadas e mobiliário da cena; crianças só se o ambiente pedir. "
        + "Proporções do corpo, cabeça, mãos e pés anatomicamente corretas.\n"
        + "- Anatomia: cinco dedos em cada mão, articulações e membros naturais, sem partes "
        + "duplicadas, fundidas ou deformadas. Pés apoiados no piso e sentados realmente "
        + "apoiados no assento.\n"
        + "- Pele e rosto: textura de pele real, com poros, pequenas variações de tom e "
        + "brilho natural; sem aspecto plástico, de boneco ou excessivamente liso. Rostos "
        + "naturais e discretos, olhando para a atividade ou para o ambiente, não para a "
        + "câmera. Se a pessoa estiver pequena ou distante no quadro, use menos detalhe, como "
        + "numa foto real, em vez de rostos nítidos demais.\n"
        + "- Cabelo e roupas: fios de cabelo naturais; tecidos com caimento, dobras e textura "
        + "coerentes com o peso do material; roupas adequadas ao clima, ao horário e ao uso do "
        + "espaço, em cores sóbrias a moderadas, sem logotipos, textos ou estampas chamativas.\n"
        + "- Luz: a pessoa recebe a mesma luz da cena, com a mesma direção, intensidade e "
        + "temperatura de cor; sombra de contato no piso ou no assento, sombras projetadas "
        + "coerentes, luz refletida das superfícies próximas e brilho nos olhos compatível com "
        + "a luz do ambiente.\n"
        + "- Foco e câmera: mesma nitidez, profundidade de campo, grão e perspectiva do restante "
        + "da foto; pessoas mais afastadas ligeiramente menos nítidas quando a profundidade de "
        + "campo permitir.\n"
        + "- Integração: oclusão correta por móveis, vegetação, vidros e esquadrias; reflexos "
        + "em vidros, pisos polidos e superfícies brilhantes quando existirem; nenhuma pessoa "
        + "cortada de modo estranho nas bordas do quadro.\n"
        + "- Quantidade e composição: poucas pessoas (de uma a quatro, conforme o tamanho do "
        + "ambiente), pessoas diferentes entre si em idade, biotipo e roupa, sem lotar a cena "
        + "nem esconder a arquitetura ou os acabamentos; nunca duplicar o mesmo rosto ou a "
        + "mesma figura.\n"
        + "- Naturalidade: atividades cotidianas e discretas (conversar, caminhar, sentar, "
        + "ler, cozinhar, trabalhar, cuidar do jardim), com postura relaxada e gestos naturais.\n"
        + "- Proibido: aparência de render 3D, recorte colado, silhueta chapada, olhar fixo na "
        + "câmera, poses de catálogo, marcas visíveis e qualquer alteração da arquitetura, do "
        + "mobiliário ou da câmera. Respeite escala, perspectiva, iluminação, câmera, "
        + "mobiliário e arquitetura.";

    /// <summary>
    /// The description is trimmed, then its trailing periods are removed, so a typed final period
    /// does not double up before ". Os mesmos". Example: " homem de terno.. " becomes "homem de
    /// terno" followed by the fixed ending. A null description throws.
    /// </summary>
    internal static string Custom(string description) =>
        "Pessoas com descrição específica: acrescente ao render pelo menos uma pessoa com a "
        + "aparência a seguir: " + description.Trim().TrimEnd('.') + ". Os mesmos critérios de "
        + "realismo fotográfico e de integração ao cenário continuam valendo; sem alterar a "
        + "cena nem a câmera.";

    /// <summary>
    /// Rules is the name the other prompt code reads. Because Realism is a const, this field is
    /// already set by the time PhotographicStyle builds InteriorRule from it.
    /// </summary>
    internal static readonly string Rules = Realism;
}
