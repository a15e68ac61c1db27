// Stand-in for main.jar, the Java application that TCStart starts: prints the arguments it was
// given and the java.home it runs under.
public class Main
{
    public static void main(String[] args)
    {
        System.out.println("main.jar: arguments = " + String.join(" ", args));
        System.out.println("main.jar: java.home = " + System.getProperty("java.home"));
    }
}
